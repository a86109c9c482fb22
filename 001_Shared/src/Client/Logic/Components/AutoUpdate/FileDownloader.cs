/*
 * Download returns at once; the work runs on a thread-pool task and reports back through events
 * raised on that thread. OnDownloadCompleted receives the path, the force flag, and true when an
 * existing file was reused. OnDownloadErrored receives any exception. The body goes into a ".part"
 * file that is then moved over the target, so the final name appears only once the body is fully
 * written.
 */
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Downloads a file into a folder in the background. A file of the same name already there is not
/// downloaded again unless the download is forced.
/// </summary>
public class FileDownloader
{
    private readonly string _tempPath;
    /// <summary>
    /// A single HttpClient serves every download this instance makes.
    /// </summary>
    private readonly HttpClient _httpClient = new();

    public event Action<string, bool, bool> OnDownloadCompleted;
    public event Action<Exception> OnDownloadErrored;

    public FileDownloader(string tempPath)
    {
        _tempPath = tempPath;
    }

    public void Download(string url, bool forceUpdate)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var uri = new Uri(url);
                // The file name is the last segment of the URL's path, so a path ending in
                // "/a/setup.msi" saves as "setup.msi" in _tempPath, and any query string is
                // ignored.
                var filePath = Path.Combine(_tempPath, Path.GetFileName(uri.LocalPath));
                if (File.Exists(filePath) && !forceUpdate)
                {
                    Log.Info($"Using the downloaded '{filePath}'.");
                    OnDownloadCompleted?.Invoke(filePath, forceUpdate, true);
                    return;
                }

                Directory.CreateDirectory(_tempPath);
                Log.Info($"Downloading '{url}'.");
                // ResponseHeadersRead lets the body stream to disk instead of being buffered in
                // memory. A non-success status throws and ends in OnDownloadErrored.
                using var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                var partialPath = filePath + ".part";
                await using (var file = File.Create(partialPath))
                {
                    await response.Content.CopyToAsync(file);
                }

                // Overwrite is on, so a file left at the target path, as when forceUpdate is set,
                // is replaced.
                File.Move(partialPath, filePath, true);
                OnDownloadCompleted?.Invoke(filePath, forceUpdate, false);
            }
            catch (Exception e)
            {
                Log.Warn($"Download of '{url}' failed: {e.Message}");
                OnDownloadErrored?.Invoke(e);
            }
        });
    }
}
