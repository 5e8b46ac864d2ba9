// Stand-in for Ookii.Dialogs.Wpf (not served by NuGet): only the folder browser the client calls,
// handed on to the framework's System.Windows.Forms.FolderBrowserDialog.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        /// <summary>The chosen folder; set before ShowDialog, it is the folder first shown.</summary>
        public string SelectedPath { get; set; }

        public bool? ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = SelectedPath ?? string.Empty, ShowNewFolderButton = true })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                    return false;
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
