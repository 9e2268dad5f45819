using System.Windows;

using Microsoft.Win32;

namespace OBNELIN.Marker.Common.GUI
{
    public static class FolderPicker
    {
        /// <summary>
        /// Returns the chosen folder, or null when the dialog is cancelled.
        /// </summary>
        public static string Show(string title, Window owner = null)
        {
            OpenFolderDialog dialog = new() { Title = title };
            return dialog.ShowDialog(owner).GetValueOrDefault() ? dialog.FolderName : null;
        }
    }
}
