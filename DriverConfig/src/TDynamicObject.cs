/*
 * Builds a property bag for a Windows Forms PropertyGrid whose properties exist only at run time.
 * Each Add*Property method routes through AddAnyProperty, which wraps the value in a
 * TGenericPropertyDescriptor. That descriptor's attribute array picks its converter, editor, icon
 * flags and defaults. The grid sees these descriptors because the ICustomTypeDescriptor methods
 * hand out the shared collection. The site from GetSite registers GenericPropertyValueUIHandler,
 * which draws required and wrong-value icons from the TIconsAttribute that ShowErrorIcon toggles.
 * The converters below read the list, index and default data back from those same attributes
 * through the context's PropertyDescriptor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing.Design;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using BastionCommonConst;

namespace DriverConfig
{
    /// <summary>
    /// Объект с динамическим набором свойств для отображения в PropertyGrid
    /// </summary>
    public class TDynamicObject : ICustomTypeDescriptor
    {
        /// <summary>
        /// Created on the first GetSite call and then reused, so the icon handler is registered
        /// with its service only once per object.
        /// </summary>
        private ISite FSite;

        /// <summary>
        /// Owning form; it supplies the icon images, the message box caption and SetOldValueParam.
        /// </summary>
        private readonly ConfigForm FConfigForm;

        /// <summary>
        /// Holds every dynamic property. It starts empty and is the one collection that the grid,
        /// the indexer and RemoveProperty all work on.
        /// </summary>
        private readonly PropertyDescriptorCollection FPropertyDescriptors = new PropertyDescriptorCollection(null);

        public TDynamicObject(ConfigForm AConfigForm)
        {
            FConfigForm = AConfigForm;
        }

        /// <summary>
        /// Добавить свойство любого вида
        /// </summary>
        private void AddAnyProperty<DataType>(string AID, string AName, DataType AValue, string ACategory, bool AReadOnly, string ADefaultValue, bool AIsRequired, string AHint, int ASelectedListIndex = 0, TEditorType AEditorType = TEditorType.StandardEditor, bool AIsPass = false)
        {
            // Every property gets a display name, category and hint. AID becomes the descriptor's
            // Name, which the indexer and RemoveProperty look up.
            var Attrs = new List<Attribute>
            {
                new DisplayNameAttribute(AName),
                new CategoryAttribute(ACategory),
                new DescriptionAttribute(AHint)
            };

            // Marks the text for masked display in the grid.
            if (AIsPass)
                Attrs.Add(new PasswordPropertyTextAttribute(true));

            // One TIconsAttribute per property. This same object is later read by
            // GenericPropertyValueUIHandler and changed by ShowErrorIcon, so it carries the icon
            // state.
            var IconsAttr = new TIconsAttribute { IsRequired = AIsRequired };
            Attrs.Add(IconsAttr);
            // ADefaultValue is stored as a string whatever DataType is, because
            // TGenericPropertyDescriptor.ShouldSerializeValue casts it back to string to compare
            // with the current value.
            Attrs.Add(new DefaultValueAttribute(ADefaultValue));

            // The converter is chosen by the generic type first. The password converter is only
            // reached for types that are neither bool nor one of the two list types.
            if (typeof(DataType) == typeof(bool))
                Attrs.Add(new TypeConverterAttribute(typeof(TBooleanTypeConverter)));
            else if (typeof(DataType) == typeof(List<string>))
            {
                Attrs.Add(new TypeConverterAttribute(typeof(TListTypeConverter)));

                // The choices live in the attribute as well as in the value, so the drop-down
                // keeps every option after SetValue narrows the value to the one chosen item.
                var ValueListAttr = new TValueListAttribute();
                if (AValue is IEnumerable<string>)
                    ValueListAttr.ValueList = (AValue as IEnumerable<string>).ToList();
                // DefaultIndex picks the item shown before any edit; an index outside the list
                // makes TListTypeConverter show the first item.
                ValueListAttr.DefaultIndex = ASelectedListIndex;
                Attrs.Add(ValueListAttr);
            }
            else if (typeof(DataType) == typeof(List<TDeviceNodeData>))
            {
                // Devices are rendered by Name through TDevListTypeConverter, which reads the list
                // and index from TValueDevListAttribute.
                Attrs.Add(new TypeConverterAttribute(typeof(TDevListTypeConverter)));

                var DevListAttr = new TValueDevListAttribute();
                if (AValue is IEnumerable<TDeviceNodeData>)
                    DevListAttr.ValueList = (AValue as IEnumerable<TDeviceNodeData>).ToList();
                DevListAttr.DefaultIndex = ASelectedListIndex;
                Attrs.Add(DevListAttr);
                // With at least one device, a DefaultValueAttribute holding the first device's
                // Name is added next to the one holding ADefaultValue.
                if (DevListAttr.ValueList.Count > 0)
                    Attrs.Add(new DefaultValueAttribute(DevListAttr.ValueList[0].Name));
            }
            else if (AIsPass)
                Attrs.Add(new TypeConverterAttribute(typeof(TPassConverter)));

            // The editor type adds a drop-down or dialog editor. StandardEditor matches no case
            // and adds nothing.
            switch (AEditorType)
            {
                // DefName and Calc also store ADefaultValue in a TEditorTypeAttribute, so their
                // editor or converter can read it back from the descriptor.
                case TEditorType.DefName:
                    Attrs.Add(new EditorAttribute(typeof(TDefaultNameEditor), typeof(UITypeEditor)));
                    Attrs.Add(new TEditorTypeAttribute { DefaultValue = ADefaultValue });
                    break;
                case TEditorType.FilePath:
                    Attrs.Add(new EditorAttribute(typeof(TFilePathEditor), typeof(UITypeEditor)));
                    break;
                case TEditorType.DirPath:
                    Attrs.Add(new EditorAttribute(typeof(TDirPathEditor), typeof(UITypeEditor)));
                    break;
                case TEditorType.Password:
                    Attrs.Add(new EditorAttribute(typeof(TShowPassword), typeof(UITypeEditor)));
                    break;
                case TEditorType.Calc:
                    Attrs.Add(new TypeConverterAttribute(typeof(TCalcConverter)));
                    // Calc gets a converter rather than an editor. TCalcConverter parses this
                    // DefaultValue as an integer and passes it on with the value.
                    Attrs.Add(new TEditorTypeAttribute { DefaultValue = ADefaultValue, EditorType = TEditorType.Calc });
                    break;
            }

            // ReadOnlyAttribute is what TGenericPropertyDescriptor.IsReadOnly looks for; read-only
            // properties also lose the required icon.
            if (AReadOnly)
                Attrs.Add(new ReadOnlyAttribute(true));

            // The value is kept inside the descriptor itself, so its GetValue and SetValue ignore
            // the component argument.
            FPropertyDescriptors.Add(new TGenericPropertyDescriptor<DataType>(AID, AValue, Attrs.ToArray()));
        }

        /// <summary>
        /// Uses the standard editor and index 0, but the converter still follows DataType, so a
        /// bool passed here shows as Да or Нет.
        /// </summary>
        public void AddProperty<DataType>(string AID, string AName, DataType AValue, string ACategory, bool AReadOnly, string ADefaultValue, bool AIsRequired, string AHint)
        {
            AddAnyProperty(AID, AName, AValue, ACategory, AReadOnly, ADefaultValue, AIsRequired, AHint);
        }

        public void AddNameProperty(string AID, string AName, string AValue, string ACategory, bool AReadOnly, string ADefaultValue, string AHint)
        {
            // Name properties are always marked required and use the default-name editor.
            AddAnyProperty(AID, AName, AValue, ACategory, AReadOnly, ADefaultValue, true, AHint, 0, TEditorType.DefName);
        }

        public void AddListProperty(string AID, string AName, List<string> AValue, string ACategory, bool AReadOnly, string ADefaultValue, string AHint, int ASelectedListIndex)
        {
            // The required flag is false for both list kinds; ASelectedListIndex becomes the
            // attribute's DefaultIndex.
            AddAnyProperty(AID, AName, AValue, ACategory, AReadOnly, ADefaultValue, false, AHint, ASelectedListIndex);
        }

        public void AddDevListProperty(string AID, string AName, List<TDeviceNodeData> AValue, string ACategory, bool AReadOnly, string ADefaultValue, string AHint, int ASelectedListIndex)
        {
            AddAnyProperty(AID, AName, AValue, ACategory, AReadOnly, ADefaultValue, false, AHint, ASelectedListIndex);
        }

        public void AddFilePathProperty(string AID, string AName, string AValue, string ACategory, bool AReadOnly, string ADefaultValue, bool AIsRequired, string AHint)
        {
            AddAnyProperty(AID, AName, AValue, ACategory, AReadOnly, ADefaultValue, AIsRequired, AHint, 0, TEditorType.FilePath);
        }

        public void AddDirPathProperty(string AID, string AName, string AValue, string ACategory, bool AReadOnly, string ADefaultValue, bool AIsRequired, string AHint)
        {
            AddAnyProperty(AID, AName, AValue, ACategory, AReadOnly, ADefaultValue, AIsRequired, AHint, 0, TEditorType.DirPath);
        }

        public void AddPassProperty(string AID, string AName, string AValue, string ACategory, bool AReadOnly, string ADefaultValue, bool AIsRequired, string AHint)
        {
            // Passing AIsPass gives a string value both the masking attribute and TPassConverter,
            // plus the show-password editor.
            AddAnyProperty(AID, AName, AValue, ACategory, AReadOnly, ADefaultValue, AIsRequired, AHint, 0, TEditorType.Password, true);
        }

        public void AddCalcProperty(string AID, string AName, string AValue, string ACategory, bool AReadOnly, string ADefaultValue, bool AIsRequired, string AHint)
        {
            AddAnyProperty(AID, AName, AValue, ACategory, AReadOnly, ADefaultValue, AIsRequired, AHint, 0, TEditorType.Calc);
        }

        /// <summary>
        /// Формирует иконки (обязательный параметр, неверное значение) для свойства
        /// </summary>
        private void GenericPropertyValueUIHandler(ITypeDescriptorContext AContext, PropertyDescriptor APropDesc, ArrayList AItemList)
        {
            // Looks the property up by name in this object's own collection, so the icons are
            // built from its attributes and kept in its ErrorImages.
            var PropDesc = FPropertyDescriptors[APropDesc.Name];
            AItemList.Clear();

            // TGenericPropertyDescriptor<T> is generic, so its icon collection is reached by
            // closing CastToGenericPropertyDescriptor over the property's type through reflection.
            // GetMethod by name finds only public methods, so that method must stay public and
            // keep its name.
            var Icons = (Collection<PropertyValueUIItem>)typeof(TDynamicObject).GetMethod("CastToGenericPropertyDescriptor")
                .MakeGenericMethod(APropDesc.PropertyType)
                .Invoke(this, new object[] { PropDesc });
            // Icons are rebuilt on every call; without clearing, each repaint would append another
            // copy.
            Icons.Clear();

            for (var i = 0; i < PropDesc.Attributes.Count; i++)
                if (PropDesc.Attributes[i].TypeId == typeof(TIconsAttribute))
                {
                    var IconsAttr = (TIconsAttribute)PropDesc.Attributes[i];

                    // Images[1] is the required icon and Images[0] the error icon. The tooltip
                    // texts are what UIItemClicked compares, so they must stay identical.
                    if (IconsAttr.IsRequired && !PropDesc.IsReadOnly)
                        Icons.Add(new PropertyValueUIItem(FConfigForm.ParamImageList.Images[1], UIItemClicked, "Обязательный параметр"));

                    if (IconsAttr.IsError)
                        Icons.Add(new PropertyValueUIItem(FConfigForm.ParamImageList.Images[0], UIItemClicked, "Неверное значение"));
                }

            // The grid receives the items through AItemList, and the same items also stay in the
            // descriptor's collection.
            AItemList.AddRange(Icons);
        }

        public ICollection CastToGenericPropertyDescriptor<T>(PropertyDescriptor desc)
        {
            // Works only when desc is a TGenericPropertyDescriptor<T> with a matching T; otherwise
            // the cast throws.
            return (ICollection)((TGenericPropertyDescriptor<T>)desc).ErrorImages;
        }

        private void UIItemClicked(ITypeDescriptorContext AContext, PropertyDescriptor APropDesc, PropertyValueUIItem AItem)
        {
            // The clicked icon is identified only by its tooltip text. The error icon offers to
            // restore the previous value through the form; any other icon shows the fill-in
            // reminder.
            if (AItem.ToolTip == "Неверное значение")
            {
                if (MessageBox.Show(AItem.ToolTip + "." + Environment.NewLine + "Вернуть значение по умолчанию?", FConfigForm.Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                    FConfigForm.SetOldValueParam();
            }
            else
                MessageBox.Show(AItem.ToolTip + "." + Environment.NewLine + "Не оставляйте незаполненным!", FConfigForm.Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// Показать/скрыть иконку ошибки у свойства
        /// </summary>
        public void ShowErrorIcon(GridItem AItem, bool AIsShow)
        {
            // Rows without a descriptor, such as category rows, are ignored. The flag is set on
            // the attribute object, which GenericPropertyValueUIHandler reads when it next builds
            // the icons.
            if (AItem.PropertyDescriptor != null)
            {
                for (var i = 0; i < AItem.PropertyDescriptor.Attributes.Count; i++)
                    if (AItem.PropertyDescriptor.Attributes[i].TypeId == typeof(TIconsAttribute))
                    {
                        ((TIconsAttribute)AItem.PropertyDescriptor.Attributes[i]).IsError = AIsShow;
                        return;
                    }
            }
        }

        public ISite GetSite()
        {
            // Built lazily, so later calls return the same site and service.
            if (FSite == null)
            {
                var Site = new TSimpleSite();
                IPropertyValueUIService Service = new TPropertyValueUIService();
                // The grid finds the icon handler through this site's IPropertyValueUIService.
                Service.AddPropertyValueUIHandler(GenericPropertyValueUIHandler);
                Site.AddService<IPropertyValueUIService>(Service);
                FSite = Site;
            }

            return FSite;
        }

        public void RemoveProperty(string APropertyName)
        {
            // The lookup ignores case, as the indexer's does. A missing name throws here, while
            // the indexer's getter returns null and its setter does nothing.
            var PropDesc = FPropertyDescriptors.Find(APropertyName, true);

            if (PropDesc != null)
                FPropertyDescriptors.Remove(PropDesc);
            else
                throw new Exception("Свойство не найдено");
        }

        public object this[string APropertyName]
        {
            get { return GetPropertyValue(APropertyName); }
            set { SetPropertyValue(APropertyName, value); }
        }

        private object GetPropertyValue(string APropertyName)
        {
            // Returns null for unknown names. The descriptor holds the value, so no component is
            // passed.
            var PropDesc = FPropertyDescriptors.Find(APropertyName, true);
            return PropDesc != null ? PropDesc.GetValue(null) : null;
        }

        private void SetPropertyValue(string APropertyName, object AValue)
        {
            // Unknown names are ignored. For list-typed properties the descriptor's SetValue wraps
            // AValue into a one-item list.
            var PropDesc = FPropertyDescriptors.Find(APropertyName, true);
            if (PropDesc != null)
                PropDesc.SetValue(null, AValue);
        }

        #region ICustomTypeDescriptor
        /// <summary>
        /// These delegate to TypeDescriptor with noCustomTypeDesc set to true, which keeps
        /// TypeDescriptor from calling back into this object and recursing.
        /// </summary>
        public TypeConverter GetConverter()
        {
            return TypeDescriptor.GetConverter(this, true);
        }

        public EventDescriptorCollection GetEvents(Attribute[] AAttributes)
        {
            return TypeDescriptor.GetEvents(this, AAttributes, true);
        }

        public EventDescriptorCollection GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }

        public string GetComponentName()
        {
            return TypeDescriptor.GetComponentName(this, true);
        }

        public object GetPropertyOwner(PropertyDescriptor APropertyDescriptor)
        {
            // Each dynamic property's value is held by its descriptor, so this object is reported
            // as the owner for all of them.
            return this;
        }

        public AttributeCollection GetAttributes()
        {
            return TypeDescriptor.GetAttributes(this, true);
        }

        public PropertyDescriptorCollection GetProperties(Attribute[] AAttributes)
        {
            // The filter attributes are not applied: the grid always receives the whole
            // collection, including properties added or removed since the last call.
            return FPropertyDescriptors;
        }

        public PropertyDescriptorCollection GetProperties()
        {
            return GetProperties(new Attribute[0]);
        }

        public object GetEditor(Type AEditorBaseType)
        {
            return TypeDescriptor.GetEditor(this, AEditorBaseType, true);
        }

        public PropertyDescriptor GetDefaultProperty()
        {
            return TypeDescriptor.GetDefaultProperty(this, true);
        }

        public EventDescriptor GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }

        public string GetClassName()
        {
            return TypeDescriptor.GetClassName(this, true);
        }
        #endregion
    }

    /// <summary>
    /// Значения обязательные для заполнения
    /// </summary>
    [TValueList]                        
    public class TValueListAttribute : Attribute
    {
        /// <summary>
        /// Options for a string drop-down; TListTypeConverter.GetStandardValues returns this list.
        /// </summary>
        public List<string> ValueList = new List<string>();

        public int DefaultIndex;
    }

        /// <summary>
    /// Значения обязательные для заполнения
    /// </summary>
    [TValueDevList]
    public class TValueDevListAttribute : Attribute
    {
        /// <summary>
        /// Devices for a device drop-down; TDevListTypeConverter takes this reference and
        /// DefaultIndex on its first ConvertTo.
        /// </summary>
        public List<TDeviceNodeData> ValueList = new List<TDeviceNodeData>();

        public int DefaultIndex;
    }

    [TEditorTypeAttribute]
    public class TEditorTypeAttribute : Attribute
    {
        /// <summary>
        /// Calc properties set this to Calc; DefName leaves it at the enum's default.
        /// </summary>
        public TEditorType EditorType;
        public string DefaultValue;
    }

    /// <summary>
    /// Значения обязательные для заполнения
    /// </summary>
    [TIcons]
    public class TIconsAttribute : Attribute
    {
        /// <summary>
        /// Set at creation; the required icon also needs the property to be writable.
        /// </summary>
        public bool IsRequired;

        /// <summary>
        /// Toggled by ShowErrorIcon after the property exists.
        /// </summary>
        public bool IsError;
    }

    #region TypeConverters
    /// <summary>
    /// Преобразовать в строку
    /// </summary>
    internal class TBooleanTypeConverter : BooleanConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType)
        {
            // Any destination type gets Да for true and Нет for false.
            return (bool)value == true ? "Да" : "Нет";
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture,
                 object value)
        {
            // Only the exact text Да parses to true; any other string gives false.
            return (string)value == "Да";
        }
    }

    internal class TListTypeConverter : StringConverter
    {
        /// <summary>
        /// Last text shown or entered. TGenericPropertyDescriptor.ShouldSerializeValue compares it
        /// with the default to decide whether the value counts as changed.
        /// </summary>
        public string SelectedValue;
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value,
                                     Type destType)
        {
            // A string is already the selected text and passes through.
            if (value is string)
                return (string)value;

            var List = (List<string>)value;
            for (var i = 0; i < context.PropertyDescriptor.Attributes.Count; i++)
            {               
                if ((context.PropertyDescriptor.Attributes[i]).TypeId == typeof(TValueListAttribute))
                {
                    var index = ((TValueListAttribute)context.PropertyDescriptor.Attributes[i]).DefaultIndex;
                    
                    // Example: before an edit the value is {"A","B","C"} with DefaultIndex 1, so
                    // "B" is shown. After picking "C", SetValue stores {"C"}; index 1 is then out
                    // of range, and item 0, "C", is shown.
                    if (List.Count > index && index >= 0)
                    {
                        SelectedValue = List[index];
                        return List[index];
                    }
                    else
                    {
                        SelectedValue = List[0];
                        return List[0];
                    }
                }
            }

            // Reached only when the property has no TValueListAttribute, in which case the first
            // item is shown.
            SelectedValue = List[0];
            return List[0];
        }

        public override object ConvertFrom(ITypeDescriptorContext context,
                                        System.Globalization.CultureInfo culture, object value)
        {
            // Text picked in the grid is recorded and returned unchanged; the descriptor then
            // wraps it into a one-item list.
            if (value is string)
            {
                SelectedValue = (string)value;
                return (string)value;
            }

            return base.ConvertFrom(context, culture, value);
        }

        //Эти переопределённые функции дают возможность выбрать только из предложенного списка или одно или много
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }

        public override TypeConverter.StandardValuesCollection GetStandardValues(
                                                           ITypeDescriptorContext context)
        {
            // Choices come from the attribute rather than the current value, so the full list
            // stays available after the value shrinks to one item. Returns null without the
            // attribute.
            for (var i = 0; i < context.PropertyDescriptor.Attributes.Count; i++)
            {
                if (context.PropertyDescriptor.Attributes[i].TypeId == typeof(TValueListAttribute))
                    return new TypeConverter.StandardValuesCollection(((TValueListAttribute)context.PropertyDescriptor.Attributes[i]).ValueList);
            }            

            return null;
        }


    }

    /// <summary>
    /// Конвертор списка данных типа TDeviceNodeData
    /// </summary>
    internal class TDevListTypeConverter : StringConverter
    {
        /// <summary>
        /// Filled from the TValueDevListAttribute on the first ConvertTo and then kept. While it is
        /// empty, the attribute is looked up again on every call.
        /// </summary>
        private List<TDeviceNodeData> FDevList = new List<TDeviceNodeData>();

        /// <summary>
        /// Name of the device last shown, compared with the default by the descriptor, as in
        /// TListTypeConverter.
        /// </summary>
        public string SelectedValue;

        int FSelectedIndex;
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }
        
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value,
                                     Type destType)
        {
            if(FDevList.Count == 0)
            {
                for (var i = 0; i < context.PropertyDescriptor.Attributes.Count; i++)
                    if (context.PropertyDescriptor.Attributes[i].TypeId == typeof(TValueDevListAttribute))
                    {
                        FDevList = ((TValueDevListAttribute)context.PropertyDescriptor.Attributes[i]).ValueList;
                        FSelectedIndex = ((TValueDevListAttribute)context.PropertyDescriptor.Attributes[i]).DefaultIndex;
                        break;
                }
            }

            // A single TDeviceNodeData, as in the drop-down items, is shown by its Name without
            // updating SelectedValue.
            if (value is TDeviceNodeData)
                return ((TDeviceNodeData) value).Name;

            var List = (List<TDeviceNodeData>)value;

            // The cached FSelectedIndex is applied to the current list. After an edit the list
            // holds one device, so any index above 0 falls back to that device.
            if (List.Count > FSelectedIndex && FSelectedIndex >= 0)
            {
                SelectedValue = List[FSelectedIndex].Name;
                return List[FSelectedIndex].Name;
            }
            else
            {
                SelectedValue = List[0].Name;
                return List[0].Name;
            }            
        }
        
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value != null)
            {
                // Maps text back to the first cached device with that Name; with duplicate names,
                // the earlier device wins.
                for (var i = 0; i < FDevList.Count; i++)
                    if (FDevList[i].Name == (string) value)
                    {
                        SelectedValue = (string)value;
                        return FDevList[i];
                    }
            }

            // Null or unmatched text is passed on to StringConverter.
            return base.ConvertFrom(context, culture, value);
        }
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
           // The drop-down items are the cached devices, each rendered by Name through ConvertTo.
           return new TypeConverter.StandardValuesCollection(FDevList);
        }

    }



    /// <summary>
    /// Конвертор пароля
    /// </summary>
    internal class TPassConverter : StringConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType)
        {
            // The stored value is encrypted text. The grid displays the output of
            // TEncryptorDecryptor.Decrypt and stores the output of Encrypt, both called with null
            // as the second argument.
            return TEncryptorDecryptor.Decrypt((string)value, null);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
           return TEncryptorDecryptor.Encrypt((string)value, null);
        }
    }

    internal class TCalcConverter : StringConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType)
        {
            // Dec stays 0 when no TEditorTypeAttribute exists or its DefaultValue is not an
            // integer; if there are several, the last one parsed decides.
            int Dec = 0;
            
            for (var i = 0; i < context.PropertyDescriptor.Attributes.Count; i++)
                if (context.PropertyDescriptor.Attributes[i].TypeId == typeof(TEditorTypeAttribute))
                {
                    var S = ((TEditorTypeAttribute)context.PropertyDescriptor.Attributes[i]).DefaultValue;
                    Int32.TryParse(S, out Dec);
                }

            // Example: a Calc property added with default "3" gives Dec 3, and the stored text is
            // shown as TConst.GetCalculatedStringForCalc(value, 3).
            return TConst.GetCalculatedStringForCalc((string)value, Dec);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            // Edited text is stored as typed; only the display is computed.
            return (string)value;
        }
    }
    #endregion


}
