/*
 * Extension contracts that `BaseDrvInst` relies on: license device types from the driver class,
 * and reload hooks on instances.
 */
using Jaldevan.Bastion.Com;

namespace TelnoLio.Drivers.BaseDrv
{
    public interface IBaseDrvClass
    {
        uint DriverCID { get; set; }
        /// <summary>
        /// Read by `UpdateLicenseLimit` as the device types whose devices are added to the license
        /// list.
        /// </summary>
        int LicDevType { get; set; }
        int LicDevType2 { get; set; }
        int LocalDrvCount { get; }
        IBCustomDevice LocalDrv(int index);
    }

    public interface IBaseDrvInst
    {
        void Reload();
        void OnUpdateDrvList(ushort aDrvOperation, bool aNoReload);
    }
}
