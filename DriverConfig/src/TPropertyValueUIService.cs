using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing.Design;

namespace DriverConfig
{
	/// <summary>
    /// Служба элементов интерфейса для значений свойств
    /// </summary>
    internal class TPropertyValueUIService : IPropertyValueUIService
    {
        PropertyValueUIHandler FValueUIHandler;
        EventHandler FNotifyHandler;

        #region Члены IPropertyValueUIService

        /// <summary>
        /// Событие изменения значения
        /// </summary>
        event EventHandler IPropertyValueUIService.PropertyUIValueItemsChanged
        {
            // Subscribing and unsubscribing lock on the instance, so that concurrent grid or
            // handler registrations do not lose delegates.
            add
            {
                lock (this)
                {
                    FNotifyHandler += value;
                }
            }
            remove
            {
                lock (this)
                {
                    if (FNotifyHandler != null)
                    {
                        FNotifyHandler -= value;
                    }
                }
            }
        }

        /// <summary>
        /// Raised without taking the lock, so a handler removed at the same moment may still be
        /// called once.
        /// </summary>
        void IPropertyValueUIService.NotifyPropertyValueUIItemsChanged()
        {
            if (FNotifyHandler != null)
            {
                FNotifyHandler(this, EventArgs.Empty);
            }
        }

        void IPropertyValueUIService.AddPropertyValueUIHandler(PropertyValueUIHandler ANewHandler)
        {
            // Null handlers are ignored on add and remove.
            if (ANewHandler != null)
            {
                lock (this)
                {
                    FValueUIHandler += ANewHandler;
                }
            }
        }

        void IPropertyValueUIService.RemovePropertyValueUIHandler(PropertyValueUIHandler ANewHandler)
        {
            if (ANewHandler != null)
            {
                lock (this)
                {
                    FValueUIHandler -= ANewHandler;
                }
            }
        }

        /// <summary>
        /// Returns null when there is no descriptor, and an empty array when no handler is
        /// attached. Otherwise every attached handler fills one shared list, which is then
        /// converted to a typed array.
        /// </summary>
        PropertyValueUIItem[] IPropertyValueUIService.GetPropertyUIValueItems(ITypeDescriptorContext AContext,
            PropertyDescriptor APropDesc)
        {
            if (APropDesc != null)
            {
                // если не подключен обработчик создать пустой массив
                if (FValueUIHandler == null)
                    return new PropertyValueUIItem[0];
                lock (this)
                {
                    var ioCollection = new ArrayList();
                    // The ArrayList is passed to the handlers, and they add PropertyValueUIItem
                    // entries to it. Any other element type makes the ToArray conversion throw.
                    // Read again under the lock: the last handler may have gone since the check.
                    FValueUIHandler?.Invoke(AContext, APropDesc, ioCollection);
                    return (PropertyValueUIItem[])ioCollection.ToArray(typeof(PropertyValueUIItem));
                }
            }
            else
                return null;
        }

        #endregion
    }
}
