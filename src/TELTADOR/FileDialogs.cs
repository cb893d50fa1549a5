/*
 * Shows Windows App SDK file pickers owned by the window whose handle is passed in, and returns
 * the chosen path, or null if the user cancels. The save dialog throws InvalidOperationException
 * with a user-facing message when the chosen name does not end in .json or the file already
 * exists.
 */
using Microsoft.Windows.Storage.Pickers;
using WinRT.Interop;

namespace TELTADOR;

static class FileDialogs
{
    internal static async Task<string?> OpenJsonAsync(IntPtr hwnd)
    {
        var picker = new FileOpenPicker(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd));
        picker.FileTypeFilter.Add(".json");
        return (await picker.PickSingleFileAsync())?.Path;
    }

    internal static async Task<string?> SaveJsonAsync(IntPtr hwnd, string suggestedName)
    {
        var picker = new FileSavePicker(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd))
        {
            SuggestedFileName = Path.GetFileNameWithoutExtension(suggestedName),
            DefaultFileExtension = ".json"
        };
        picker.FileTypeChoices.Add("JSON", [".json"]);
        var file = await picker.PickSaveFileAsync();
        if (file is null) return null;

        // The extension is checked again after picking, and the comparison ignores case, so
        // "A.JSON" passes and "a.txt" throws.
        if (!string.Equals(Path.GetExtension(file.Path), ".json", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Choose a filename ending in .json.");
        }
        // An existing file is refused rather than overwritten.
        if (File.Exists(file.Path))
        {
            throw new InvalidOperationException("This file already exists. Choose a new filename.");
        }

        return file.Path;
    }
}
