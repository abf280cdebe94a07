/*
 * Downloads a server file first, then writes its bytes to a location the user picks; if the picker
 * is cancelled, the download is simply discarded.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using CNote.Core;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace CNote.Windows;

public sealed partial class MainWindow
{
    private async Task ExportFileAsync(string uri, string name)
    {
        if (api is null) return;
        var bytes = await api.DownloadAsync(uri);
        var picker = new FileSavePicker { SuggestedFileName = name };
        picker.FileTypeChoices.Add("File", [Path.GetExtension(name)]);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSaveFileAsync();
        if (file is not null) await global::Windows.Storage.FileIO.WriteBytesAsync(file, bytes);
    }

}
