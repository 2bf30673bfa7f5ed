using System.Text.Json;
using TordeTra.Shared;
using TordeTra.Shared.Boundary;
using MitaZo.TordeTra.Update.Boundary;
using MitaZo.TordeTra.Update.Domain.Models;

namespace MitaZo.TordeTra.Update.Domain;

/// <summary>
/// Fetches the manifest that the update data points to and returns it only once its signature is
/// verified.
/// </summary>
public class ManifestGetter
{
    private readonly Logger _logger;
    private readonly WebApiUpdateClient _webApiUpdateClient;
    private readonly ManifestVerifier _manifestVerifier;

    public ManifestGetter(Logger logger, WebApiUpdateClient webApiUpdateClient, ManifestVerifier manifestVerifier)
    {
        _logger = logger;
        _webApiUpdateClient = webApiUpdateClient;
        _manifestVerifier = manifestVerifier;
    }

    /// <summary>
    /// Null when the manifest cannot be fetched, is not verified or is incomplete.
    /// </summary>
    public async Task<UpdateManifest?> FetchAndVerifyManifest(UpdateData updateData)
    {
        try
        {
            var response = await _webApiUpdateClient.GetUpdateManifest(updateData);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(_manifestVerifier.Verify(response.Content!));
            if (manifest == null || string.IsNullOrEmpty(manifest.FullVersion) ||
                string.IsNullOrEmpty(manifest.Checksum) || string.IsNullOrEmpty(manifest.Url))
                throw new ManifestNotVerifiedException("Manifest is incomplete");

            _logger.Info($"Manifest verified: {manifest.Channel}@{manifest.FullVersion}");
            return manifest;
        }
        catch (Exception ex)
        {
            _logger.Warn("Manifest rejected: " + ex.Message);
            return null;
        }
    }
}
