using System;
using System.Threading;
using System.Threading.Tasks;

namespace DriverConfig
{
    /// <summary>
    /// Возврат состояния прогресса долгой операции
    /// </summary>
    public interface IExtConfigAsyncCallback
    {
        void SetProgress(int CurrentValue, int MaxValue);
    }

    /// <summary>
    /// Внешняя DLL импорта/экспорта конфигурации оборудования
    /// </summary>
    public interface IExtConfig
    {
        Task<Tuple<bool, string>> ConfigImport(string AData, IExtConfigAsyncCallback ACallback, CancellationToken ACancel);

        Task<Tuple<bool, string>> ConfigExport(string AData, IExtConfigAsyncCallback ACallback, CancellationToken ACancel);
    }
}
