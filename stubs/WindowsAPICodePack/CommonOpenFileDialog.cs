// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (Windows API Code Pack), which no registry
// here serves: the members RenroNor calls, shown through Windows Forms' folder dialog (every caller
// picks a folder).
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { None, Ok, Cancel }

    public class CommonOpenFileDialog : IDisposable
    {
        public string Title { get; set; }
        public string InitialDirectory { get; set; }
        public bool IsFolderPicker { get; set; }
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog { Description = Title, SelectedPath = InitialDirectory ?? "" })
            {
                DialogResult result = dialog.ShowDialog();
                FileName = dialog.SelectedPath;
                return result == DialogResult.OK ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
            }
        }

        public void Dispose()
        {
        }
    }
}
