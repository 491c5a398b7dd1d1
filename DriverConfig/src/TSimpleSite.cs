/*
 * A component site without a container that answers GetService from a type-keyed dictionary.
 * AddService and RemoveService are the only ways to fill or empty it.
 */
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections.Generic;
using System;


namespace DriverConfig
{
    /// <summary>
    /// Класс сайта для элементов управления
    /// </summary>
    sealed class TSimpleSite : ISite, IServiceProvider
    {
        /// <summary>
        /// Created on the first AddService; stays null until then.
        /// </summary>
        private Dictionary<Type, object> FServices;

        public IComponent Component
        {
            get;
            set;
        }

        IContainer ISite.Container
        {
            get
            {
                return null;
            }
        }

        public bool DesignMode
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Keyed by the compile-time type T. Adding again under the same T replaces the earlier
        /// service.
        /// </summary>
        public void AddService<T>(T AService) where T : class
        {
            if (FServices == null)
                FServices = new Dictionary<Type, object>();
            FServices[typeof(T)] = AService;
        }

        public void RemoveService<T>() where T : class
        {
            if (FServices != null)
                FServices.Remove(typeof(T));
        }

        object IServiceProvider.GetService(Type AServiceType)
        {
            object O;
            // An unknown type, or a site with no services yet, yields null.
            if(FServices != null && FServices.TryGetValue(AServiceType, out O)) 
                return O;
            else
                return null;
        }
    }
}
