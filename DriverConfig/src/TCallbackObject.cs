namespace DriverConfig
{
    /// <summary>
    /// Callback-объект для возврата состояния прогресса, используемый для взаимодействия чтения данных/записи данных между DriverConfig<->мастером/сервером конф/УСПД и ПО
    /// </summary>
    public class TCallbackObject : IExtConfigAsyncCallback
    {
        private readonly ConfigForm FConfigForm;

        /// <summary>
        /// Progress calls are forwarded to the form as they arrive.
        /// </summary>
        public TCallbackObject(ConfigForm AConfigForm)
        {
            FConfigForm = AConfigForm;
        }

        public void SetProgress(int CurrentValue, int MaxValue)
        {
            // No thread marshalling happens here, so if it is called from a worker thread,
            // ConfigForm.SetProgress is what has to handle the cross-thread call.
            FConfigForm.SetProgress(CurrentValue, MaxValue);
        }
    }
}
