/*
 * Declares two COM-visible interfaces bound to IUnknown only, each with a fixed GUID: one gives
 * access to a network messenger proxy and one takes command requests. It also declares a plain
 * interface that exposes a driver's configurator, and a set of integer command codes.
 */
using System.Runtime.InteropServices;

namespace LorroTia
{
    /// <summary>
    /// COM clients bind by this GUID, so changing it breaks existing callers.
    /// </summary>
    [Guid("7ECC0427-203B-47A8-817D-6C0F7A0B44C6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface ILorroTiaNet
    {
        NetProxy.NetHostProxy NetMessenger { get; }
    }



    [Guid("F18E1FCE-0152-4C9B-96C3-1B484F568A0D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IZaryaInt
    {
        void ProcessCommandRequestAsync(NetProxy.NetMessage msg);
    }


    /// <summary>
    /// Класс драйвера с его конфигуратором
    /// </summary>
    public interface IZaryaClass
    {
        DriverConfig.IDriverConfigVer3 ZaryaConfig { get; }
    }


    public static class TCommandConst
    {
        public const int Config = 0;
        public const int Off = 2;
        public const int Normal = 3;
        public const int Alarm = 4;
        public const int OutOn = 5;
        public const int OutOff = 6;
        public const int Arm = 7;
        public const int Disarm = 8;
    }
}
