/*
 * Sends form-encoded REST requests to the configured API host and stamps each with a User-Agent
 * built from the app version, build number and device UUID. When asked, it also adds an
 * Authorization header made of the stored token's type and value. The version comes from the
 * nearest TordeTra.exe at or above the base directory, or else from the uninstall registry, and is
 * cached in a field filled by SetHeaderInformations, by SetAppVersion or by the first
 * FetchDataFromAPI call. SetHeaderInformations also sets the device UUID, which FetchDataFromAPI
 * requires, so it has to run first. Requests that get no HTTP response are retried after growing
 * delays, and HTTP errors become typed exceptions.
 */
using System.Diagnostics;
using System.Text.Json;
using TordeTra.Shared.API.Models;
using TordeTra.Shared.Models;
using Microsoft.Win32;
using RestSharp;

namespace TordeTra.Shared.API;

public class APIBase
{
    private readonly Logger _logger;
    private readonly string _apiHost;
    /// <summary>
    /// Cached app version. While it is null, FetchDataFromAPI looks it up again before each
    /// request.
    /// </summary>
    private string? _appVersion;
    /// <summary>
    /// Refreshed on every request attempt only to log a mismatch with the cached version; it never
    /// replaces _appVersion.
    /// </summary>
    private string? _appVersionFromFile;
    /// <summary>
    /// Fourth file-version number of TordeTra.exe, or 0 when the file is missing or unreadable.
    /// </summary>
    private int _buildNumber;
    private string? _deviceUUID;
    /// <summary>
    /// Fixed to windows in the constructor and sent as the os= value of the User-Agent header.
    /// </summary>
    private string? _userAgent;
    private WebApiTokenStorage _webApiTokenStorage;
    private readonly ApplicationEnvironment _env;

    // Retry configuration: 2 retries (3 total attempts) with exponential backoff
    private readonly TimeSpan[] RetryDelays = new[]
    {
        TimeSpan.FromMilliseconds(1000),
        TimeSpan.FromMilliseconds(2000)
    };

    public APIBase(Logger logger, string apiHost, WebApiTokenStorage webApiTokenStorage, ApplicationEnvironment env)
    {
        _logger = logger;
        _apiHost = apiHost;
        _webApiTokenStorage = webApiTokenStorage;
        _env = env;
        _userAgent = "windows";
    }

    /// <summary>
    /// Uses the version of TordeTra.exe first. Otherwise it scans the 64-bit uninstall registry for
    /// an entry whose display name contains "TordeTra". On any failure it returns the fixed version
    /// for PreRelease and Staging, and null for Production. The source argument only appears in the
    /// log line.
    /// </summary>
    public string? GetAppVersion(string source)
    {
        // A version read from the exe skips the registry scan entirely.
        var versionFromFile = GetAppVersionFromFile();
        if (!string.IsNullOrEmpty(versionFromFile)) return versionFromFile;

        try
        {
            // Registry64 reads the 64-bit registry view even from a 32-bit process.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var uninstallKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            // This throw and the not-found throw below both land in the catch, so a missing key or
            // entry gets the same environment fallback as a read error.
            if (uninstallKey == null)
                throw new Exception("Could not open registry uninstall key");

            string? version = null;

            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                using var subKey = uninstallKey.OpenSubKey(subKeyName);
                if (subKey == null) continue;

                var displayName = subKey.GetValue("DisplayName")?.ToString();
                // Contains is ordinal and case-sensitive, so a display name spelled with other
                // casing is skipped.
                if (string.IsNullOrEmpty(displayName) || !displayName.Contains("TordeTra")) continue;

                var displayVersion = subKey.GetValue("DisplayVersion")?.ToString();
                if (string.IsNullOrEmpty(displayVersion)) continue;

                // Prefer the MSI product entry (has a WindowsInstaller value); fall back to any match
                if (subKey.GetValue("WindowsInstaller") != null)
                {
                    version = displayVersion;
                    break;
                }

                // The first matching non-MSI entry is kept and later non-MSI matches don't
                // overwrite it, but an MSI entry found later still replaces it and ends the scan.
                version ??= displayVersion;
            }

            if (version == null) throw new Exception("TordeTra not found in uninstall registry keys");

            return version;
        }
        catch (Exception e)
        {
            _logger.Info("Error reading registry: " + e.Message + " " + source);
            return _env switch
            {
                ApplicationEnvironment.PreRelease or ApplicationEnvironment.Staging => "4.6.11",
                _ => null
            };
        }
    }

    /// <summary>
    /// Walks from the base directory up to the filesystem root and returns the FileVersion of the
    /// first TordeTra.exe it finds. It returns null when none exists or when reading fails.
    /// </summary>
    public string? GetAppVersionFromFile()
    {
        try
        {
            // The loop checks the base folder, then each parent, and stops when Parent is null at
            // the drive root.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null)
            {
                var candidate = Path.Combine(dir.FullName, "TordeTra.exe");
                if (File.Exists(candidate))
                {
                    // Returns the FileVersion string as stored, which may have four parts;
                    // AppVersionForHeader trims it for the header.
                    return FileVersionInfo.GetVersionInfo(candidate).FileVersion;
                }
                dir = dir.Parent;
            }

            _logger.Info("Version source not found while walking up from base directory");
            return null;
        }
        catch (Exception e)
        {
            _logger.Info("Error reading file version: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Uses the same upward walk but returns FilePrivatePart, the fourth version number, e.g. 45
    /// for 1.2.3.45. A missing file and any error both give 0.
    /// </summary>
    public int GetBuildNumberFromFile()
    {
        try
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null)
            {
                var candidate = Path.Combine(dir.FullName, "TordeTra.exe");
                if (File.Exists(candidate))
                {
                    return FileVersionInfo.GetVersionInfo(candidate).FilePrivatePart;
                }
                dir = dir.Parent;
            }
            return 0;
        }
        catch { return 0; }
    }

    private string AppVersionForHeader()
    {
        if (string.IsNullOrEmpty(_appVersion)) return string.Empty;
        var parts = _appVersion.Split('.');
        return parts.Length > 3 ? string.Join(".", parts, 0, 3) : _appVersion;
    }

    /// <summary>
    /// Refreshes version and build number and stores the device UUID. FetchDataFromAPI throws
    /// DeviceUUIDIsNullException until this has run.
    /// </summary>
    public void SetHeaderInformations(string deviceUUID)
    {
        _appVersion = GetAppVersion("setHeaderIno");
        _buildNumber = GetBuildNumberFromFile();
        _deviceUUID = deviceUUID;
    }

    /// <summary>
    /// With an explicit version the build number keeps its old value; with null, both are looked up
    /// again.
    /// </summary>
    public void SetAppVersion(string? appVersion = null)
    {
        if (appVersion == null)
        {
            _appVersion = GetAppVersion("SetAppVersion");
            _buildNumber = GetBuildNumberFromFile();
        }
        else
        {
            _appVersion = appVersion;
        }
    }

    /// <summary>
    /// Fetches data from the API with retry logic for network failures.
    /// </summary>
    public async Task<RestResponse> FetchDataFromAPI(string path, Method method, List<KeyValuePair<string, object>>? parameters = null, bool auth = false, bool issueToken = false)
    {
        // In Production a failed lookup gives null, which stops the request here with
        // AppVersionIsNullException.
        if (_appVersion == null)
        {
            _appVersion = GetAppVersion("FetchDataFromAPI");
            _buildNumber = GetBuildNumberFromFile();
            if (_appVersion == null)
                throw new AppVersionIsNullException("AppVersionIsNullException");
        }

        if (_deviceUUID == null)
            throw new DeviceUUIDIsNullException("DeviceUUIDIsNullException");

        // Both token checks run before any network traffic. IsExpired already treats a token as
        // expired one minute before its real expiry.
        if (auth && _webApiTokenStorage.AccessToken == null)
            throw new AccessTokenNotFoundException("AccessTokenNotFoundException");

        if (auth && _webApiTokenStorage.AccessToken != null && _webApiTokenStorage.AccessToken.IsExpired())
            throw new AccessTokenExpiredException("AccessTokenExpiredException");

        // attempt is zero-based and is incremented in the finally block, so continue, return and
        // throw all advance it. With two delays the loop allows attempts 0, 1 and 2.
        int attempt = 0;
        // Only the last path segment, e.g. token for v1/auth/token, appears in logs and exception
        // messages.
        var lastSegment = Path.GetFileName(path);
        while (attempt <= RetryDelays.Length)
        {
            RestClient? client = null;
            // This try has no catch, so any exception, including those from HandleError, leaves
            // the loop at once; HTTP error responses are never retried.
            try
            {
                // Each attempt builds a fresh client with a 30-second timeout, and the finally
                // block disposes it.
                var restOptions = new RestClientOptions(_apiHost)
                {
                    Timeout = TimeSpan.FromSeconds(30)
                };
                
                client = new RestClient(restOptions);
                var request = new RestRequest(path, method);
            
                // Headers
                request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                request.AddHeader("User-Agent", $"os={_userAgent};app_version={AppVersionForHeader()};build_number={_buildNumber};device_uuid={_deviceUUID};");
            
                // Log app version from file each query (detect mismatch)
                _appVersionFromFile = GetAppVersionFromFile();
                if (_appVersionFromFile != null && _appVersionFromFile != _appVersion)
                    _logger.Info("App version mismatch: cached=" + _appVersion + " file=" + _appVersionFromFile);

                if (auth && _webApiTokenStorage.AccessToken != null)
                    request.AddHeader("Authorization", _webApiTokenStorage.AccessToken.TokenType + " " + _webApiTokenStorage.AccessToken.Token);

                // Parameters
                if (parameters != null && parameters.Count > 0)
                {
                    foreach (var parameter in parameters)
                    {
                        // GetOrPost places the pairs in the form body for methods that carry one
                        // and in the query string for GET, which matches the form-encoded
                        // Content-Type.
                        request.AddParameter(parameter.Key, parameter.Value, ParameterType.GetOrPost);
                    }
                }

                // ExecuteAsync reports transport failures inside the response instead of throwing,
                // which is why status 0 is checked next.
                var response = await client.ExecuteAsync(request);


                // Handle network failures (status other than HTTP response codes)
                int statusCode = -1;
                try { statusCode = (int)response.StatusCode; }
                catch { }
                
                // Status 0 means no HTTP response arrived, and only this case is retried. Trace:
                // attempt 0 fails and waits 1000 ms, attempt 1 fails and waits 2000 ms, and
                // attempt 2 fails and throws NetworkException wrapping the library's
                // ErrorException.
                if (statusCode == 0 || (int)response.StatusCode == 0)
                {
                    _logger.Info($"API /{lastSegment} - Network failure (Status: {statusCode}) - Attempt {attempt}/{RetryDelays.Length}");
                    
                    // Check if there's an exception we can log
                    var errorMessage = "Network request failed";
                    if (!string.IsNullOrEmpty(response.ErrorMessage))
                    {
                        errorMessage = response.ErrorMessage;
                        _logger.Info("Error message: " + response.ErrorMessage);
                    }
                    
                    // If we've exhausted all retries, throw NetworkException
                    if (attempt >= RetryDelays.Length)
                    {
                        throw new NetworkException(
                            $"Network request to {lastSegment} failed after {RetryDelays.Length} attempts: {errorMessage}",
                            response.ErrorException);
                    }
                    
                    // Otherwise, wait and retry
                    _logger.Info($"Retrying in {RetryDelays[attempt].TotalMilliseconds}ms...");
                    await Task.Delay(RetryDelays[attempt]);
                    continue;
                }

                // Success case
                if (response.IsSuccessful)
                {
                    _logger.Info($"API /{lastSegment} ({statusCode}) - Success on attempt {attempt}");
                    return response;
                }
                
                // HTTP error responses (but successful network connection)
                if (!issueToken)
                {
                    _logger.Info($"API /{lastSegment} ({statusCode})");
                    
                    // For ordinary calls a 404 becomes ResourceNotFoundException without reading
                    // the body.
                    if (statusCode == 404)
                    {
                        throw new ResourceNotFoundException($"API /{lastSegment} ({statusCode})");
                    }
                    
                    // HandleError always throws, so the ApiException after this block is reached
                    // only when the body is null.
                    if (response.Content != null)
                    {
                        try
                        {
                            var errorResponse = JsonSerializer.Deserialize<ResponseBad>(response.Content);
                            HandleError(errorResponse?.Error, errorResponse?.ErrorDescription, statusCode.ToString());
                        }
                        catch (JsonException jsonEx)
                        {
                            _logger.Info("Failed to parse error response: " + jsonEx.Message);
                            throw new ApiException($"API request failed with status {statusCode} and unparseable response");
                        }
                    }
                    throw new ApiException("ApiException - response is NULL");
                }

                // Handle token refresh case
                _logger.Info($"API /{lastSegment} ({statusCode})");
                // Token-issuing calls skip HandleError. Only an unauthorized error is mapped, to
                // RefreshTokenExpiredException, and every other failure ends in ApiException.
                if (response.Content != null)
                {
                    try
                    {
                        var badResponse = JsonSerializer.Deserialize<ResponseBad>(response.Content);
                        if (badResponse != null)
                        {
                            if (badResponse.Error != null && badResponse.Error == "unauthorized")
                            {
                                // This is not a JsonException, so it passes the catch below and
                                // leaves the method.
                                throw new RefreshTokenExpiredException("UnauthorizedException");
                            }
                            _logger.Info($"ApiException - {badResponse.Error} | {badResponse.ErrorDescription} | {response.StatusCode.ToString()}");
                        }
                        else
                        {
                            _logger.Info("Deserialized ResponseBad is null");
                        }
                    }
                    catch (JsonException jsonEx)
                    {
                        _logger.Info("Failed to parse error response: " + jsonEx.Message);
                        throw new ApiException($"API request failed with status {statusCode} and unparseable response");
                    }
                }

                throw new ApiException("ApiException - response is NULL");
            }
            finally
            {
                attempt++;
                client?.Dispose();
            }
        }

        // This should never be reached because we either return success or throw an exception
        throw new ApiException($"ApiException {lastSegment} failed after {RetryDelays.Length} attempts");
    }

    /// <summary>
    /// Fetches manifest without retry because updates will be checked in intervals.
    /// This prevents flooding the logs with updater failures.
    /// </summary>
    public async Task<RestResponse> FetchManifestedUpdate(string path)
    {
        // Needs a cached version but, unlike FetchDataFromAPI, neither loads one nor checks the
        // device UUID, so an unset UUID goes out as an empty device_uuid value.
        if (_appVersion == null)
            throw new AppVersionIsNullException("AppVersionIsNullException");

        // The client has no base URL, so path must be an absolute URL, and no timeout is set here.
        var client = new RestClient();
        var request = new RestRequest(path, Method.Get);
    
        // Headers
        request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
        request.AddHeader("User-Agent", $"os={_userAgent};app_version={AppVersionForHeader()};build_number={_buildNumber};device_uuid={_deviceUUID};");
    
        // Single attempt without retry for background operations
        var response = await client.ExecuteAsync(request);

        if (response.IsSuccessful)
            return response;
            
        // Handle HTTP errors for background operations
        if (response.Content != null)
        {
            // Parse errors are only logged. Every unsuccessful case except unauthorized ends in
            // the ApiException below.
            try
            {
                var badResponse = JsonSerializer.Deserialize<ResponseBad>(response.Content);
                if (badResponse?.Error != null && badResponse.Error == "unauthorized")
                {
                    throw new RefreshTokenExpiredException("UnauthorizedException");
                }
            }
            catch (JsonException jsonEx)
            {
                _logger.Info("Failed to parse error response: " + jsonEx.Message);
            }
        }
        throw new ApiException("ApiException - response is NULL");
    }

    /// <summary>
    /// Maps the error code of a ResponseBad body to a typed exception, and every path throws.
    /// Checks run in order and are case-sensitive except the two conflict checks. Example: status
    /// 409 with NO_SLOT_AVAILABLE gives NoSlotAvailableException, while no_slot_available with
    /// status 400 falls through to ApiException.
    /// </summary>
    private void HandleError(string error, string errorDescription, string statusCode)
    {
        if (error == "mfa_required")
        {
            _logger.Debug("MFa required");
            throw new MfaRequiredException("MfaRequiredException");
        }

        if (error == "forbidden")
        {
            _logger.Debug("MFa code wrong.");
            throw new MfaCodeForbiddenException("MfaCodeForbiddenException");
        }

        // On ordinary calls unauthorized means an expired access token, while token-issuing calls
        // map the same code to RefreshTokenExpiredException.
        if (error == "unauthorized")
        {
            _logger.Debug("Invalid AccessToken");
            throw new AccessTokenExpiredException("AccessTokenExpiredException");
        }

        // conflict matches at any status, while no_slot_available matches only with status 409.
        if ((statusCode == "409" && string.Equals(error, "no_slot_available", StringComparison.OrdinalIgnoreCase)) || string.Equals(error, "conflict", StringComparison.OrdinalIgnoreCase))
        {
            throw new NoSlotAvailableException(errorDescription);
        }

        // geo_restriction and failed_device_posture_check both surface as
        // DevicePostureCheckFailedException carrying the error description.
        if (error == "geo_restriction")
        {
            throw new DevicePostureCheckFailedException(errorDescription);
        }

        if (error == "failed_device_posture_check")
        {
            throw new DevicePostureCheckFailedException(errorDescription);
        }

        if (error == "bad_request")
        {
            throw new BadRequestException("BadRequestException");
        }

        // Unmatched codes are logged and thrown with the raw error code as message.
        _logger.Info($"ApiException - {error} | {errorDescription} | {statusCode}");
        throw new ApiException(error);
    }
}
