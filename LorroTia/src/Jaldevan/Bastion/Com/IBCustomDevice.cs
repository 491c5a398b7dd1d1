using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Jaldevan.Bastion.Com
{
    /// <summary>Интерфейс заготовки драйвера для включения его в состав Bastion II</summary>
    [ComImport, Guid("313959D9-23EF-473B-A874-7AD3F992FEF5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBCustomDevice
    {
        //общая инициализация структур данных
        [MethodImpl(MethodImplOptions.InternalCall)]
        void CreateInit([In] int aPort, [In] int aSocket, [In, MarshalAs(UnmanagedType.IUnknown)] object aOwnerClass);

        /// <summary>
        /// Освобождение всех ранее захваченных драйвером ресурсов. При этом также освобождает ресурсы для всех дочерних объектов драйвера 
        /// (остальные драйверы уже вызваны не будут, хотя и не запрещается вызвать метод для них явным образом 
        /// -- но после этого обязательно прибавить в методе базового класса к _nCountUse соответствующее число
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void DestroyDone();

        /// <summary>
        /// Вызывается фреймворком для проверки возможности исполнения команд управления
        /// </summary>
        /// <param name="aDeviceNo">Индекс устройства</param>
        /// <param name="aActionCode">Код команды</param>
        /// <param name="AParams">Параметры команды</param>
        /// <returns>true если команда может быть выполнена</returns>
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool CanControlDevice([In] int aDeviceNo, [In] int aActionCode, [In, MarshalAs(UnmanagedType.BStr)] string AParams);

        /// <summary>
        /// Управление устройством (вывод информации в отчет, управление реле, запись данных, пр.)
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool ControlDevice([In] int aDevice, [In] int aDevType, [In] int aActionCode, [In, MarshalAs(UnmanagedType.BStr)] string aUserName, [In] TControlSource aAsource, [In, MarshalAs(UnmanagedType.BStr)] string AParamValue);

        /// <summary>
        /// Вызывается для дополнительной реконфигурации драйвера при изменении порта
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool DeletePort([In] int aPort, [In] int aSocketNo);

        /// <summary>
        /// Вызывается для дополнительной реконфигурации драйвера при реконфигурации порта
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool UpdatePort([In] int aPort, [In] int aSocketNo);

        /// <summary>
        /// Получить состояние устройства. Если оно установлено в результате ControlDevice - вернуть одну из констант TBastionDevOperations
        /// </summary>
        /// <param name="aDevice">Индекс устройства</param>
        /// <returns>Состояние устройства (не реализуется вызов для сетевых драйверов)</returns>
        [MethodImpl(MethodImplOptions.InternalCall)]
        sbyte GetDeviceState([In] int aDevice);

        /// <summary>
        /// Вызывает функции восстановления связи для драйверов и поставщиков сетевых сервисов
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Restore();

        /// <summary>
        /// Вызывается прежде всего для синхронизации объектов таймера (HardЭЛИНКТимер)
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetDate([In] DateTime aDate);

        /// <summary>Вызывается для установки синхронных интерфейсов</summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Synchronize();

        /// <summary>
        /// Может вызываться в интервалах между вызовами методов других драйверов, 
        /// либо при штатном простое Core Bastion (если нет - тогда будет спать 
        /// заданное количество мс). Вообще не благословляется для применения -- в этом случае драйвер
        /// отказывает в загрузке ("вздохов") UI-потоку и общей производительности Бастиона.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Wait();

        /// <summary>
        /// Вызывается для дополнительной реконфигурации драйвера при реконфигурации объектов порта
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnReloadGlobals();

        /// <summary>
        /// Номер порта драйвера
        /// </summary>
        [DispId(120)]
        int Port
        {
            // Read-only through COM; the value comes from CreateInit.
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Номер сокета драйвера
        /// </summary>
        [DispId(121)]
        int Socket
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Объект драйвер-класса, впморогательный для драйвера
        /// </summary>
        [DispId(122)]
        IBCustomDeviceClass OwnerClass
        {
            // Returned as the interface itself, not IUnknown.
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Используется для отображения контекстного меню в дереве устройств
        /// </summary>
        /// <returns>имя "команды" в панели команд, отображающее в дереве устройств контекстное меню</returns>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetActionListName();

        /// <summary>
        /// Присоединение к группе модулей, использующих лицензию (регистрация и снятие регистрации объектов в группе осуществляется драйвером) 
        /// Модули лицензии вызывают этот метод, как только значение лицензии изменится
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void UpdateLicenseLimit([In] uint aEntitiesListId);

        /// <summary>
        /// Этот метод должен переопределить драйвер, чтобы он сиспользовал это значение лицензии для 
        /// разрешения или запрета тех или иных функций в ControlDevice
        /// Сетевые драйверы наполняют список сами при этом вызове
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ReceiveLimit([In] uint aEntitiesListId, [In] int aCount);
    }

}
