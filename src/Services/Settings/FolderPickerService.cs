/*
 * Shows a folder dialog and returns the chosen path, or null on cancel.
 */
using Microsoft.Win32;

namespace Vellaren.Services.Settings
{
    public static class FolderPickerService
    {
        public static string? PickFolder(string title = "Selecione a pasta de destino")
        {
            var dialog = new OpenFolderDialog
            {
                Title = title
            };

            var result = dialog.ShowDialog();
            // A null or false dialog result both mean cancelled.
            return result.GetValueOrDefault() ? dialog.FolderName : null;
        }
    }
}
