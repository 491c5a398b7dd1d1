/*
 * COM view of the Bastion core object. Drivers reach the core through their owner class and from
 * it get the device, event, network, license, database and environment managers. The GUID and the
 * `InterfaceIsIUnknown` layout bind the interface to the native one. Each getter is a vtable slot,
 * so the order of the members is part of that binding.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Jaldevan.Bastion.Com
{
    /// <summary>
    /// The GUID must stay the same as the native interface's, or the COM cast from the owner
    /// class's `Core` yields null.
    /// </summary>
    [ComImport, Guid("6E96690B-58D6-4188-8D95-00144FE7178F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBCore
    {
        [DispId(109)]
        IBDeviceManager DeviceManager
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(111)]
        IBEventManager EventManager
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(101)]
        IBNetManager NetManager
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(102)]
        IBLicenseManager LicenseManager
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Carries no `DispId`, unlike the properties above; its vtable position alone identifies
        /// it.
        /// </summary>
        IBDBManager DBManager
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        IBAppEnviron AppEnviron
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
