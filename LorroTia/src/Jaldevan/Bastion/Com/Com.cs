/*
 * Gives .NET code typed access to native COM objects by declaring their interfaces and one enum
 * for the runtime's interop layer. Each interface is marked ComImport with an IUnknown-based
 * layout. A call on a cast COM object therefore goes to the vtable slot that matches the member's
 * position in the declaration, counted after the three IUnknown slots. The Guid on each interface
 * is what the runtime passes to QueryInterface when the object is cast. The interfaces refer to
 * one another: the device class hands out net driver clients, each net driver exposes an owner
 * device class, and both carry control requests tagged with a TControlSource.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Jaldevan.Bastion.Com;

namespace Jaldevan.Bastion.Com
{
    #region Interfaces
    /// <summary>
    /// Member order here is the vtable order. Inserting, removing or reordering members, property
    /// accessors included, shifts every later slot and sends calls to the wrong native method.
    /// </summary>
    [ComImport]
    [Guid("43816960-021A-4891-A497-04FDC415F85E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBCustomDeviceClass
    {
        /// <summary>
        /// No PreserveSig is set, so each native method is expected to return an HRESULT. A failure
        /// code is raised as an exception, and the declared return value is taken from the trailing
        /// retval parameter.
        /// </summary>
        [return: MarshalAs(UnmanagedType.IUnknown)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        object CreateInst([In] int aPort, [In] int aSocket);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void InitDriverClass();

        [MethodImpl(MethodImplOptions.InternalCall)]
        void DoneDriverClass();

        /// <summary>
        /// DispId only matters to IDispatch callers. With an IUnknown-only layout, the getter and
        /// the setter each take one vtable slot, in the order written, getter first.
        /// </summary>
        [DispId(104)]
        object Core
        {
            [return: MarshalAs(UnmanagedType.IUnknown)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;

            [param: In]
            [param: MarshalAs(UnmanagedType.IUnknown)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// BStr parameters are passed as COM BSTRs, which the marshaler allocates before the call
        /// and frees after it.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ReceiveNetString([In, MarshalAs(UnmanagedType.BStr)] string aStr, [In] int aId);

        /// <summary>
        /// As a COM interop method, the bool result uses the default VARIANT_BOOL marshaling. The
        /// enum argument travels as its 32-bit integer value.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool RemoteControlDevice([In] int aDevice, [In] int aDevType, [In] int aActionCode, [In, MarshalAs(UnmanagedType.BStr)] string aUserName, [In] TControlSource aAsource, [In, MarshalAs(UnmanagedType.BStr)] string AParamValue);

        [DispId(107)]
        int DRIVERID
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;

            [param: In]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        void DrvWindows([In] int AAction);

        /// <summary>
        /// CreateInst gives back a bare IUnknown typed as object, but this returns a typed
        /// IBNetDriver, so the runtime queries the returned pointer for that interface before
        /// handing it over.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        IBNetDriver CreateClient([In] int aPort, [In] int aSocket);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void DestroyClient([In] int aPort, [In] int aSocket);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void UpdateLicenseObject([In] int AObjectID, [In] bool aFlag);

        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string GetNetActionListName([In] int aPort, [In] int aSocket);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnDBConnectionLost();

        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnDBConnectionRestore();

        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnDrvServerConnectionLost([In] int aPort, [In] int aSocket);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnDrvServerConnectionRestore([In] int aPort, [In] int aSocket);

        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string GetHelpFileName();

        [MethodImpl(MethodImplOptions.InternalCall)]
        bool GetIsSingleDriverMenu();

        [MethodImpl(MethodImplOptions.InternalCall)]
        int GetDeviceNoForMenu();

        [MethodImpl(MethodImplOptions.InternalCall)]
        void ReloadConfig([In] int aDeviceNo);

        /// <summary>
        /// UInt16 maps to a 16-bit unsigned native parameter, so only values from 0 to 65535 can be
        /// passed.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnUpdateDrvList([In] UInt16 aDrvOperation, [In] bool aNoReload);
    }
    #endregion

    #region Interfaces
    /// <summary>
    /// Same layout rule as the device class interface: the declaration order of these members fixes
    /// their vtable slots.
    /// </summary>
    [ComImport]
    [Guid("E75EE7D2-1328-41DA-8572-9B6F35B35B73")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBDeviceManager
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        IBSubDevice GetSubDeviceBySdn([In] int ASDN);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void SaveSubDevice([In, MarshalAs(UnmanagedType.Interface)] IBSubDevice aSubDev);

        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        IBSubDevice GetDriverDevice([In] int aPort);

        /// <summary>
        /// A read-only property takes a single slot, so the method declared next follows directly
        /// after its getter.
        /// </summary>
        [DispId(105)]
        object LogicDeviceList
        {
            [return: MarshalAs(UnmanagedType.IUnknown)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        void ReloadAllConfigByDriverID([In] int aDriverId, [In] bool aLocalCall);

        /// <summary>
        /// Returns the list as a bare IUnknown, so callers must cast or query it for a concrete
        /// interface themselves.
        /// </summary>
        [return: MarshalAs(UnmanagedType.IUnknown)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        object LogicDeviceListByDriverID([In] int aDriverId);
    }
    #endregion

    #region Interfaces
    [ComImport]
    [Guid("F0BE8550-7CEA-437D-A0AD-E2ACE4E8A615")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBDriverInfo
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string Version();

        /// <summary>
        /// MarshalAs Struct on an object return maps to a COM VARIANT, which is converted to the
        /// matching .NET type on return.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        object GetVersionsHistory([In, MarshalAs(UnmanagedType.BStr)] string aCurrentVersions);

        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        object GetScriptForVersion([In, MarshalAs(UnmanagedType.BStr)] string aVersion);

        [DispId(101)]
        int DRIVERID
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }
    #endregion
    
    #region Interfaces
    /// <summary>
    /// COM interop does not merge inherited members into a derived interface's vtable. The four
    /// base members are therefore redeclared with new, in the base's order, which keeps them in the
    /// first slots; DriverClassCLSID follows them.
    /// </summary>
    [ComImport]
    [Guid("6A4BC5DC-1FA4-4C09-B477-ED3267BC0902")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBDriverInfo2 : IBDriverInfo
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        new string Version();

        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        new object GetVersionsHistory([In, MarshalAs(UnmanagedType.BStr)] string aCurrentVersions);

        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        new object GetScriptForVersion([In, MarshalAs(UnmanagedType.BStr)] string aVersion);

        [DispId(101)]
        new int DRIVERID
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Guid is a blittable 16-byte struct, so the getter's native GUID is copied back as is.
        /// </summary>
        [DispId(201)]
        Guid DriverClassCLSID
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }
    #endregion

    #region Interfaces
    [ComImport]
    [Guid("1C9C495E-8615-4F80-B70F-FA0809653711")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBEventManager
    {
        /// <summary>
        /// The message record is passed as a typed interface pointer, so the object given must
        /// implement IBMsgRecord.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ProcessMessage([In, MarshalAs(UnmanagedType.Interface)] IBMsgRecord aMsgRecord);

        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        IBMsgRecord CreateMessage([In] int ASDN, [In] int aMessageCode);
    }
    #endregion

    #region Interfaces
    [ComImport]
    [Guid("6E17B433-F17C-4839-B7AB-2C2FF9CB197C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBLicenseManager
    {
        /// <summary>
        /// All ids and counts in this interface are 32-bit unsigned values. An int argument above
        /// 2147483647 or below zero cannot stand in for them without an explicit cast.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        UInt32 RegisterModule([In] UInt32 aLicenseId, [In] UInt32 aDeviceNo);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void UnRegisterModule([In] UInt32 aLicenseEntitiesList);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void ClearEntitiesList([In] UInt32 aEntitiesListId);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void AddEntitiyToList([In] UInt32 aEntitiesListId, [In] UInt32 aEntitiy);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetLicense([In] UInt32 aEntitiesListId);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void UpdateDriversLicense([In] UInt32 aLicenseId);
    }
    #endregion

    #region Interfaces
    [ComImport]
    [Guid("40DBBBEC-7ABE-4E7F-A930-DCBC53E1B9A0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBNetDriver
    {
        /// <summary>
        /// aDriverClass is marshaled as a bare IUnknown, so any COM-visible object can be passed
        /// without a cast to a specific interface.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void CreateInit([In] int aPort, [In] int aSocket, [In, MarshalAs(UnmanagedType.IUnknown)] object aDriverClass);

        [MethodImpl(MethodImplOptions.InternalCall)]
        void DestroyDone();

        [DispId(103)]
        int Port
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [DispId(104)]
        int Socket
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Shares its parameter list with RemoteControlDevice on the device class, including the
        /// TControlSource argument sent as a 32-bit integer.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool ControlDevice([In] int aDevice, [In] int aDevType, [In] int aActionCode, [In, MarshalAs(UnmanagedType.BStr)] string aUserName, [In] TControlSource aAsource, [In, MarshalAs(UnmanagedType.BStr)] string AParamValue);

        [DispId(106)]
        IBCustomDeviceClass OwnerClass
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        void UpdateLicenseObject([In] int AObjectID, [In] bool aFlag);
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ReceiveLimit([In] int AModuleCID, [In] int aCount);
    }
    #endregion

    #region Interfaces
    [ComImport]
    [Guid("7EC5EF5B-530C-453E-8B97-272BF6B981CF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBSubDeviceExtendedState
    {
        /// <summary>
        /// DateTime parameters in COM interop are marshaled by default as an OLE Automation DATE, a
        /// double holding whole and fractional days.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        IBState AddState([In] int aStateCode, [In] DateTime aStateTime);

        [DispId(108)]
        bool IsServerConnected
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }
    }
    #endregion

    #region Enums

    /// <summary>
    /// The enum has the default int underlying type, so it crosses the boundary as a 32-bit
    /// integer. The Guid attribute takes no part in marshaling its values.
    /// </summary>
    [Guid("24C52F51-DA77-4623-BC9E-A964EE63392E")]
    public enum TControlSource
    {
        /// <summary>
        /// Values are set explicitly and are the numbers native code receives, so renumbering a
        /// member changes its meaning on the native side.
        /// </summary>
        cscUser = 0,
        cscReaction = 1,
        cscUserRunningScript = 2,
    }
    #endregion


}
