// Stand-in for the browser behind IJSRuntime. In the web application the page script
// fileDownloadInterop hands a file to the browser's download; here its two functions that the card
// export calls, downloadWithPrompt and downloadFromContent (content, fileName, mimeType), save the
// content under that file name in a folder (setting FileDownload:Folder, default the temp folder)
// and answer true. Any other function is unknown, as it is to a page without it.
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;

namespace Bio.Core.Example.Stubs;

public sealed class FileDownloadJsRuntime(IConfiguration configuration) : IJSRuntime
{
    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args)
        => InvokeAsync<TValue>(identifier, CancellationToken.None, args);

    public async ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
    {
        if (identifier is not ("fileDownloadInterop.downloadWithPrompt" or "fileDownloadInterop.downloadFromContent"))
            throw new JSException($"Could not find '{identifier}' in 'window'.");

        var folder = configuration["FileDownload:Folder"] is { Length: > 0 } setting ? setting : Path.GetTempPath();
        Directory.CreateDirectory(folder);
        await File.WriteAllTextAsync(Path.Combine(folder, Path.GetFileName((string)args![1]!)), (string?)args[0], cancellationToken);
        return JsonSerializer.Deserialize<TValue>("true")!;
    }
}
