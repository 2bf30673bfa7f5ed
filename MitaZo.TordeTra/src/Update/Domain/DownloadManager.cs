using TordeTra.Shared;
using MitaZo.TordeTra.Update.Domain.Models;

namespace MitaZo.TordeTra.Update.Domain;

/// <summary>
/// Downloads update packages into the updater's download folder.
/// </summary>
public class DownloadManager
{
    private static readonly string DownloadDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TordeTra", "Updater", "Downloads");

    private readonly Logger _logger;
    private readonly HttpClient _httpClient;

    public DownloadManager(Logger logger, HttpClient httpClient)
    {
        _logger = logger;
        _httpClient = httpClient;
    }

    /// <summary>
    /// A cancelled download leaves no partial file behind.
    /// </summary>
    /// <exception cref="InsufficientDiskSpaceException">The package does not fit on the disk</exception>
    public async Task<DownloadResult> DownloadUpdateAsync(UpdateManifest manifest, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(DownloadDirectory);
        var available = new DriveInfo(DownloadDirectory).AvailableFreeSpace;
        if (available < manifest.Size)
            throw new InsufficientDiskSpaceException(manifest.Size, available);

        var filePath = Path.Combine(DownloadDirectory, $"TordeTra-{manifest.FullVersion}.msi");
        try
        {
            using var response = await _httpClient.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new DownloadResult
                {
                    Success = false,
                    ErrorMessage = $"Download failed ({(int)response.StatusCode})",
                    FilePath = filePath
                };

            await using var file = File.Create(filePath);
            await response.Content.CopyToAsync(file, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            try { File.Delete(filePath); } catch (Exception) { }
            throw;
        }

        var size = new FileInfo(filePath).Length;
        _logger.Info($"Downloaded {Path.GetFileName(filePath)} ({size} bytes)");
        return new DownloadResult { Success = true, FilePath = filePath, FileSize = size };
    }

    public void CleanupDownloadDirectory()
    {
        try
        {
            if (Directory.Exists(DownloadDirectory))
                Directory.Delete(DownloadDirectory, true);
        }
        catch (Exception ex)
        {
            _logger.Warn("Could not clean up downloads: " + ex.Message);
        }
    }
}
