/*
 * Property-grid editor whose button does not open an editor. It replaces the value with the
 * DefaultValue of the property's TEditorTypeAttribute.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace DriverConfig
{
    /// <summary>
    /// Редактор названия: кнопка возвращает название по умолчанию из шаблона
    /// </summary>
    class TDefaultNameEditor : UITypeEditor
    {
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // The first attribute of that exact type wins. With no such attribute, the value is
            // returned unchanged.
            for (int I = 0; I < context.PropertyDescriptor.Attributes.Count; I++)
                if (context.PropertyDescriptor.Attributes[I].TypeId == typeof(TEditorTypeAttribute))
                    return ((TEditorTypeAttribute)context.PropertyDescriptor.Attributes[I]).DefaultValue;
            return value;
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            // Modal style makes the grid show an ellipsis button that triggers EditValue.
            return UITypeEditorEditStyle.Modal;
        }
    }
}
