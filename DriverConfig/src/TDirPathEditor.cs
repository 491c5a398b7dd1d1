/*
 * A property-grid editor that lets the user pick a folder. EditValue takes the starting path from
 * the property's TEditorTypeAttribute when one is present. It then shows a FolderBrowserDialog on
 * a separate STA thread and waits for it to close. The chosen path reaches FPath through the
 * SetDirPath callback, and FPath is returned as the new value.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.Windows.Forms;
using System.Linq;
using System.Security.Permissions;
using System.Threading;


namespace DriverConfig
{
    /// <summary>
    /// Конвертер для пути к папке
    /// </summary>
    class TDirPathEditor : UITypeEditor
    {
        //IWindowsFormsEditorService object for showing editor dialog
        private IWindowsFormsEditorService FEditorService;
        /// <summary>
        /// Written by the callback on the dialog thread and read only after that thread has been
        /// joined.
        /// </summary>
        private string FPath;

        public override object EditValue(ITypeDescriptorContext context,
                                          IServiceProvider provider,
                                          object value)
        {
            if (provider != null)
                FEditorService =
                   provider.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;

            if (FEditorService != null)
            {
                // The attribute's DefaultValue replaces the incoming value, so the dialog opens at
                // that default rather than at the property's current path. The scan is done only
                // when the editor service was found.
                for(int I = 0; I < context.PropertyDescriptor.Attributes.Count; I++)
                    if( context.PropertyDescriptor.Attributes[I].TypeId == typeof(TEditorTypeAttribute) )
                    {
                        value = ((TEditorTypeAttribute)(context.PropertyDescriptor.Attributes[I])).DefaultValue;
                        break;
                    }
            }

            // The constructor blocks until the dialog closes, so FPath is already set when it is
            // returned.
            new TDialogThread((string)value, SetDirPath);
            return FPath;
        }

        private void SetDirPath(string APath)
        {
            FPath = APath;
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        private class TDialogThread
        {
            public TDialogThread(string AValue, Action<string> setValueFunc)
            {
                var dialogThread = new Thread(ShowDialogFunc);
                // WinForms common dialogs need a single-threaded apartment, so the thread is
                // marked STA before it starts.
                dialogThread.SetApartmentState(ApartmentState.STA);
                dialogThread.Start( new object[] { AValue, setValueFunc });
                dialogThread.Join();
                return;
            }

            private void ShowDialogFunc(object AValue)
            {
                using (FolderBrowserDialog OpenDirDia = new FolderBrowserDialog() { SelectedPath = (((object[])AValue)[0]) as string })
                {
                    // The ShowDialog result is not checked, so whatever SelectedPath holds after
                    // the dialog closes is passed back.
                    OpenDirDia.ShowDialog();
                    (((object[])AValue)[1] as Action<string>)(OpenDirDia.SelectedPath);
                }
            }

        }
    }
}
