using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Jaldevan.Bastion.Com;
using BastionCommonConst;

namespace DriverConfig
{
    /// <summary>
    /// Implements three configurator interface versions, so every Show overload must stay available
    /// for hosts of any of them.
    /// </summary>
    public class TDriverConfig : IDriverConfig, IDriverConfigExt, IDriverConfigVer3
    {
        /// <summary>
        /// Покажет диалог конфигуратора драйвера.
        /// </summary>
        /// <param name="ACore">Объект Core</param>
        /// <param name="ADrvID">Id драйвера</param>
        /// <returns>True, если удалось отобразить диалоговое окно.</returns>
        public bool Show(IBCore ACore, int ADrvID, string ANewConfig)
        {
            bool result = false;
            // проверка соединения с базой данных
            if (ACore.DBManager.IsDBConnected)
            {
                try
                {
                    try
                    {
                        // The flag is raised before the form is created and cleared in finally, so
                        // it never stays set after a failed CreateTree or a closed dialog.
                        ACore.AppEnviron.HaveModalForm = true;

                        using (ConfigForm cf = new ConfigForm(ANewConfig))
                        {
                            cf.CreateTree(ACore, ADrvID);
                            cf.ShowDialog();
                        }
                        // True means only that the dialog was shown and closed, not that any
                        // change was saved.
                        result = true;
                    }
                    finally
                    {
                        ACore.AppEnviron.HaveModalForm = false;
                    }
                }
                catch (Exception ex)
                {
                    // Errors from form creation or tree building are logged and reported to the
                    // caller only as false.
                    TLogCommonFunc.ErrorMes("Ошибка создания формы конфигуратора: " + ex.Message);
                }
            }
            else
                MessageBox.Show(@"Нет связи с базой данных", "Внимание!", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            return result;
        }

        /// <summary>
        /// Покажет диалог конфигуратора драйвера с конфигурациями всех драйверов.
        /// </summary>
        /// <param name="ACore"></param>
        /// <param name="ADrvID"></param>
        /// <param name="AAllDriversConfig"></param>
        public bool Show(IBCore ACore, int ADrvID, Dictionary<int, string> AAllDriversConfig)
        {
            bool result = false;
            // проверка соединения с базой данных
            if (ACore.DBManager.IsDBConnected)
            {
                try
                {
                    try
                    {
                        // Same modal-flag rule as the single-config overload.
                        ACore.AppEnviron.HaveModalForm = true;

                        using (ConfigForm cf = new ConfigForm(AAllDriversConfig))
                        {
                            cf.CreateTree(ACore, ADrvID);
                            cf.ShowDialog();
                        }
                        result = true;
                    }
                    finally
                    {
                        ACore.AppEnviron.HaveModalForm = false;
                    }
                }
                catch (Exception ex)
                {
                    TLogCommonFunc.ErrorMes("Ошибка создания формы конфигуратора: " + ex.Message);
                }
            }
            else
                MessageBox.Show(@"Нет связи с базой данных", "Внимание!", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            return result;
        }

        public bool Show(IBCore ACore, int ADrvID)
        {
            // An empty string selects the single-config constructor with no new config.
            return Show(ACore, ADrvID, "");
        }

        /// <summary>
        /// Покажет диалог с сообщением для пользователя.
        /// </summary>
        /// <param name="AText">Текст сообщения.</param>
        /// <param name="ACaption">Заголовок диалога с сообщением.</param>
        /// <param name="AMessageBoxIcon">Тип иконки диалога выбранный из IBDialogMessageIcon</param>
        public void ShowMessage(string AText, string ACaption, byte AMessageBoxIcon)
        {
            // The byte is cast directly, so callers must pass a valid MessageBoxIcon value.
            MessageBox.Show(AText, ACaption, MessageBoxButtons.OK, (MessageBoxIcon)AMessageBoxIcon);
        }

        /// <summary>
        /// То же что и ShowMessage, только с кнопками
        /// </summary>
        /// <param name="AText"></param>
        /// <param name="ACaption"></param>
        /// <param name="AMessageBoxIcon"></param>
        /// <param name="AMessageButton"></param>
        /// <returns></returns>
        public byte ShowMessage(string AText, string ACaption, byte AMessageBoxIcon, byte AMessageButton)
        {
            // Button and result values travel as bytes matching the Windows Forms enum values.
            return (byte)MessageBox.Show(AText, ACaption, (MessageBoxButtons)AMessageButton, (MessageBoxIcon)AMessageBoxIcon);
        }
    }
}
