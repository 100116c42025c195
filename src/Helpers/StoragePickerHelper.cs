/*
 * Opens Windows file, folder and save pickers owned by a WinUI window and returns what the user
 * chooses. Each method builds a new picker and binds it to the window's native handle. It then
 * sets the start location and type filters and awaits the picker. The methods share no state, so
 * callers may use them in any order and at any time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace DradaNo.Helpers
{
    public static class StoragePickerHelper
    {
        public static async Task<IReadOnlyList<StorageFile>> PickFilesAsync(Window window)
        {
            var picker = new FileOpenPicker();
            var hwnd = WindowNative.GetWindowHandle(window);
            // The picker is tied to the window handle before any other use, so that in a desktop
            // app it opens as a dialog owned by that window.
            InitializeWithWindow.Initialize(picker, hwnd);

            picker.ViewMode = PickerViewMode.List;
            picker.SuggestedStartLocation = PickerLocationId.Desktop;
            // Filter to all file types
            picker.FileTypeFilter.Add("*");

            return await picker.PickMultipleFilesAsync();
        }

        public static async Task<StorageFolder> PickFolderAsync(Window window)
        {
            var picker = new FolderPicker();
            var hwnd = WindowNative.GetWindowHandle(window);
            InitializeWithWindow.Initialize(picker, hwnd);

            picker.SuggestedStartLocation = PickerLocationId.Desktop;
            picker.FileTypeFilter.Add("*");

            // Resolves to null if the user cancels the dialog.
            return await picker.PickSingleFolderAsync();
        }

        public static async Task<StorageFile> PickKeyFileAsync(Window window)
        {
            var picker = new FileOpenPicker();
            var hwnd = WindowNative.GetWindowHandle(window);
            InitializeWithWindow.Initialize(picker, hwnd);

            picker.ViewMode = PickerViewMode.List;
            picker.SuggestedStartLocation = PickerLocationId.Desktop;
            picker.FileTypeFilter.Add("*");

            // Allows only one file and resolves to null on cancel.
            return await picker.PickSingleFileAsync();
        }

        public static async Task<StorageFile?> PickSaveFileAsync(Window window, string defaultFileName, string? extension)
        {
            var picker = new FileSavePicker();
            var hwnd = WindowNative.GetWindowHandle(window);
            InitializeWithWindow.Initialize(picker, hwnd);

            // Unlike the open pickers, this one suggests Downloads as the start location.
            picker.SuggestedStartLocation = PickerLocationId.Downloads;
            picker.SuggestedFileName = defaultFileName;

            // A missing extension is normalized first, then a dot is added. For example, null or "
            // " becomes ".dat", "txt" becomes ".txt", and ".csv" is kept as it is.
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".dat";
            }

            if (!extension.StartsWith("."))
            {
                extension = "." + extension;
            }

            // The dialog offers this single type choice, labeled "File".
            picker.FileTypeChoices.Add("File", new List<string> { extension });

            return await picker.PickSaveFileAsync();
        }
    }
}
