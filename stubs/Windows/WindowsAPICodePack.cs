// Stand-in for Microsoft.WindowsAPICodePack (Dialogs, Shell), not served here: the folder picker of
// ManualModeViewModel (shown as the WinForms folder dialog) and the video thumbnail of AsyncImage
// (the file's associated icon).
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { None, Ok, Cancel }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public bool Multiselect { get; set; }
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                    return CommonFileDialogResult.Cancel;
                FileName = dialog.SelectedPath;
                return CommonFileDialogResult.Ok;
            }
        }
    }
}

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellFile : System.IDisposable
    {
        string path;

        public static ShellFile FromFilePath(string path) => new ShellFile { path = path };

        public void Dispose() { }

        public ShellThumbnail Thumbnail => new ShellThumbnail(path);
    }

    public class ShellThumbnail
    {
        readonly string path;

        public ShellThumbnail(string path) { this.path = path; }

        public Bitmap Bitmap => Icon.ExtractAssociatedIcon(path).ToBitmap();
    }
}
