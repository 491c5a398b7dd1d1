using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Design;

namespace DriverConfig
{
    /// <summary>
    /// Объект который содержит информацию по динамическим свойствам, для взаимодействия с ProperGrid
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class TGenericPropertyDescriptor<T> : PropertyDescriptor
    {
        /// <summary>
        /// Значение свойства
        /// </summary>
        private T FValue;

        private readonly Collection<PropertyValueUIItem> FIconCollection = new Collection<PropertyValueUIItem>();

        public TGenericPropertyDescriptor(string AName, Attribute[] AAttributes)
            : base(AName, AAttributes)
        {
        }

        public TGenericPropertyDescriptor(string AName, T AValue, Attribute[] AAttributes) : base(AName, AAttributes)
        {
            FValue = AValue;
        }

        public override bool CanResetValue(Object AComponent)
        {
            return false;
        }        

        /// <summary>
        /// Возвращает тип
        /// </summary>
        public override Type ComponentType
        {
            get
            {
                // ComponentType reports the descriptor's own type, not TDynamicObject.
                return typeof(TGenericPropertyDescriptor<T>);
            }
        }

        /// <summary>
        /// Проверка, свойство только для чтения?
        /// </summary>
        public override bool IsReadOnly
        {
            get
            {
                // The property is read-only only if a ReadOnlyAttribute is present; its value is
                // not checked, so ReadOnly(false) would still count as read-only.
                return Array.Exists(AttributeArray, delegate(Attribute Attribute) { return Attribute is ReadOnlyAttribute; });
            }
        }
        

        /// <summary>
        /// Возвращает тип значения
        /// </summary>
        public override Type PropertyType
        {
            get
            {
                return typeof(T);
            }
        }

        /// <summary>
        /// Определяет, нужно ли сохранять значение свойства
        /// </summary>
        public override Boolean ShouldSerializeValue(Object AComponent)
        {
            var DValue = "";

            if (IsReadOnly)
                return false;

            for (var i = 0; i < Attributes.Count; i++)
            {
                if (Attributes[i].TypeId == typeof(DefaultValueAttribute))
                {
                    // Takes the first DefaultValueAttribute found, which is the string one added
                    // in AddAnyProperty. A non-string default would throw on this cast.
                    DValue = (string)((DefaultValueAttribute)Attributes[i]).Value;
                    break;
                }
            }


            //Есть ли разница между значением по умолчанию и текущим значением
            if (FValue is List<string>)
                return ((TListTypeConverter) Converter).SelectedValue != DValue;

            // True when the selection differs from the default, so the bold "modified" display is
            // shown for changed values.
            if (FValue is List<TDeviceNodeData>)
                return ((TDevListTypeConverter)Converter).SelectedValue != DValue;

            //Обычное свойство
            return DValue != "" && FValue?.ToString().ToLower() != DValue.ToLower();

        }

        /// <summary>
        /// Возвращает свойство
        /// </summary>
        public override Object GetValue(Object AComponent)
        {
            return FValue;
        }

        /// <summary>
        /// Определяет свойство
        /// </summary>
        public override void SetValue(Object AComponent, Object AValue)
        {
            // List-typed properties are replaced by a one-item list holding the chosen entry, so
            // the full list of choices only survives in the attributes.
            if (typeof(T) == typeof(List<string>))
                FValue = (T)(object)new List<string> { (string)AValue };
            else
                if (typeof(T) == typeof(List<TDeviceNodeData>))
                    FValue = (T)(object)new List<TDeviceNodeData> { (TDeviceNodeData)AValue };
                else
                    FValue = (T)AValue;
        }

        /// <summary>
        /// Сбрасывает свойство в значение по умолчанию
        /// </summary>
        public override void ResetValue(Object AComponent)
        {

        }

        public ICollection<PropertyValueUIItem> ErrorImages
        {
            get { return FIconCollection; }
        }


    }
}
