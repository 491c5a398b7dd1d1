/*
 * A property-grid editor that picks a file path through an OpenFileDialog. The dialog runs on a
 * separate STA thread that is joined before EditValue returns. The initial file name is the
 * incoming value, or the DefaultValue of the property's TEditorTypeAttribute when one is found.
 * The chosen name is stored in FPath by the SetFilePath callback and returned.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.Windows.Forms;
using System.Linq;
using System.Threading;

namespace DriverConfig
{
    /// <summary>
    /// Конвертер для файлового пути
    /// </summary>
    class TFilePathEditor : UITypeEditor
    {
        //IWindowsFormsEditorService object for showing editor dialog
        private IWindowsFormsEditorService FEditorService;
        private string FPath;

        /// <summary>
        /// Even when no editor service is available, the dialog is still shown, starting from the
        /// value passed in.
        /// </summary>
        public override object EditValue(ITypeDescriptorContext context,
                                          IServiceProvider provider,
                                          object value)
        {
            if (provider != null)
                FEditorService =
                   provider.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;

            if (FEditorService != null)
            {
                for(int I = 0; I < context.PropertyDescriptor.Attributes.Count; I++)
                    if( context.PropertyDescriptor.Attributes[I].TypeId == typeof(TEditorTypeAttribute) )
                    {
                        value = ((TEditorTypeAttribute)(context.PropertyDescriptor.Attributes[I])).DefaultValue;
                        break;
                    }
            }

            // Join inside the constructor makes this call synchronous, so FPath holds the dialog's
            // result by the next line.
            new TDialogThread((string)value, SetFilePath);
            return FPath;
        }

        private void SetFilePath(string APath)
        {
            FPath = APath;
        }

        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            // Modal style makes the grid show a button that opens this editor.
            return UITypeEditorEditStyle.Modal;
        }

        private class TDialogThread
        {
            public TDialogThread(string AValue, Action<string> setValueFunc)
            {
                var dialogThread = new Thread(ShowDialogFunc);
                dialogThread.SetApartmentState(ApartmentState.STA);
                dialogThread.Start( new object[] { AValue, setValueFunc });
                dialogThread.Join();
                return;
            }

            private void ShowDialogFunc(object AValue)
            {
                using (var OpenFileDia = new OpenFileDialog())
                {
                    // The dialog's FileName both presets the starting file and, after closing,
                    // supplies the value returned, whether or not a file was confirmed.
                    OpenFileDia.FileName = (((object[])AValue)[0]) as string;
                    OpenFileDia.ShowDialog();
                    (((object[])AValue)[1] as Action<string>)(OpenFileDia.FileName);
                }
            }

        }
    }
}
