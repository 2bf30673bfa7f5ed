/*
 * Acts as the single entry point through which callers drive login, gateway connection,
 * disconnection, logout and device posture checks, handing each step to ProtoService,
 * ClientService, AuthService or APIClient. Outcomes mostly reach callers as OnServiceModuleMessage
 * events, not as return values; each event carries a command name such as sendConnectionState,
 * sendRespondToApp, forcedDisconnect or expiredLogOut. Connect, ReconnectToOtherGateway and
 * PersistentConnection follow the same order: stop posture checks, get a pre-connection posture
 * result, connect only on Success, then start posture checks again with immediately set to false.
 * Token expiry reported by either service becomes an expiredLogOut event. _persistentToken links
 * the background persistent connect to Connect, which cancels it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TordeTra.Shared;
using TordeTra.Shared.API;
using TordeTra.Shared.API.Models;
using MireZa.TordeTra.Interop;
using MireZa.TordeTra.Main;
using MireZa.TordeTra.Services.Auth.Service;
using MireZa.TordeTra.Services.Client.Domain.Models;
using MireZa.TordeTra.Services.Client.Service;
using MireZa.TordeTra.Services.Proto.Service;

namespace MireZa.TordeTra.Services;

/// <summary>
/// Holds no connection state of its own apart from _persistentToken and _isUpdating. Every other
/// query or setter forwards to one of the injected services.
/// </summary>
public class ServiceModule
{
    private readonly ProtoService _protoService;
    private readonly ClientService _clientService;
    private readonly AuthService _authService;
    private readonly Logger _logger;
    private readonly APIClient _apiClient;
    private readonly InternetConnection _internetConnection;
    private readonly CertificateVerifier _certificateVerifier;

    public event Func<ServiceModuleMessageEventArgs, Task>? OnServiceModuleMessage;

    /// <summary>
    /// Replaced on each PersistentConnection call and cancelled at the start of Connect. Null until
    /// the first persistent attempt, which is why Connect uses a null-conditional cancel.
    /// </summary>
    private CancellationTokenSource? _persistentToken;

    /// <summary>
    /// Written only by the constructor and SetUpdateMode.
    /// </summary>
    private bool _isUpdating;

    /// <summary>
    /// Hooks up the expiry and posture-failure events before anything else can call in. The app
    /// version that APIClient reports is copied into ClientService, so both start with the same
    /// value.
    /// </summary>
    public ServiceModule(ProtoService protoService, ClientService clientService, AuthService authService,
        APIClient apiClient, InternetConnection internetConnection, Logger logger,
        CertificateVerifier certificateVerifier)
    {
        _protoService = protoService;
        _clientService = clientService;
        clientService.OnTokenExpired += HandleTokenExpired;
        protoService.OnTokenExpired += HandleTokenExpired;
        clientService.OnPostureCheckFailed += HandlePostureCheckFailed;
        _authService = authService;
        _apiClient = apiClient;
        _internetConnection = internetConnection;
        _certificateVerifier = certificateVerifier;
        _logger = logger;
        _clientService.SetAppVersion(apiClient.GetAppVersion("ServiceModule"));
        _isUpdating = false;
    }

    /// <summary>
    /// Serves both ClientService and ProtoService expiry events, so either source produces the same
    /// expiredLogOut message. The handler's task is not awaited here.
    /// </summary>
    private void HandleTokenExpired()
    {
        OnServiceModuleMessage?.Invoke(new ServiceModuleMessageEventArgs("expiredLogOut"));
    }

    /// <summary>
    /// A posture failure is forwarded only while ProtoService reports Connected. In any other
    /// status the failure message is dropped, because there is no session to force down.
    /// </summary>
    private void HandlePostureCheckFailed(string message)
    {
        if (_protoService.GetConnectionStatus() == ConnectionStatus.Connected)
        {
            OnServiceModuleMessage?.Invoke(new ServiceModuleMessageEventArgs("forcedDisconnect", message));
        }
    }

    public async Task<IssueResult> IssueToken()
    {
        return await _apiClient.IssueToken();
    }

    public void ClearLoginData()
    {
        _authService.ClearLoginData();
    }

    /// <summary>
    /// The login token is fetched before the UUID is checked. A null device UUID therefore throws
    /// DeviceUUIDIsNullException even after the token request has already finished.
    /// </summary>
    public async Task<DeviceLoginTokenResult> GetDeviceLoginToken()
    {
        var deviceLoginToken = await _clientService.GetDeviceLoginToken();
        var deviceUUID = _clientService.GetDeviceUUID();
        if (deviceUUID is null)
            throw new DeviceUUIDIsNullException(nameof(DeviceUUIDIsNullException));

        return new DeviceLoginTokenResult(deviceLoginToken, deviceUUID);
    }

    /// <summary>
    /// Tokens are stored only when a user SID is known. Without one, the login is discarded by
    /// running the full LogOutClient path. The default expiry is the string "3600", which is passed
    /// to AccessToken unchanged.
    /// </summary>
    public async Task LoginCompleted(
        string accessToken,
        string refreshToken,
        string teamName,
        string userUUID,
        string accessTokenExpiresIn = "3600",
        bool loggedIn = false)
    {
        var userSid = _clientService.GetUserSid();
        if (userSid is not null)
        {
            var newAccessToken = new AccessToken(accessToken, accessTokenExpiresIn);
            _authService.SetAccessToken(newAccessToken);
            _authService.SetRefreshToken(userSid, refreshToken, teamName, userUUID);
            _logger.Info("Login completed");
            // Only a caller that passes loggedIn as true triggers certificate installation.
            // Otherwise the tokens are stored and no certificate is installed.
            if (loggedIn)
                await InstallCertificate();
        }
        else
        {
            await LogOutClient();
        }
    }

    /// <summary>
    /// Swallows every installation exception after logging it, so a certificate failure never
    /// aborts LoginCompleted.
    /// </summary>
    private async Task InstallCertificate()
    {
        try
        {
            await _protoService.InstallCertificate();
        }
        catch (Exception ex)
        {
            _logger.Info("Certificate installation failed");
            _logger.Debug(ex);
            _logger.Info("Certificate installation after exception");
        }
    }

    /// <summary>
    /// Setting respond to false silences the error replies in the catch blocks; the
    /// connection-state callback and the posture-failure reply still go out.
    /// RefreshTokenExpiredException is the only caught case that does not restart posture checks.
    /// </summary>
    public async Task Connect(
        string agentName,
        string gatewayUUID,
        string? otp = null,
        string? replaceDeviceId = null,
        bool respond = true)
    {
        // Cancelling here makes a pending persistent attempt return at its cancellation check, so
        // it does not race this user-driven connect. A disposed source throws
        // ObjectDisposedException, which is ignored so the connect goes ahead.
        try
        {
            // needed for persistent
            _persistentToken?.Cancel();
        }
        catch (ObjectDisposedException)
        {

        }

        try
        {
            // Posture checks are stopped before the pre-connection check so a periodic check
            // cannot run while the connection is being set up.
            _clientService.StopAllDevicePosture();

            var devicePostureCheckStatus = await _clientService.GetDevicePostureCheckStatusBeforeConnection();

            if (devicePostureCheckStatus.Result == PostureResult.Success)
            {
                // The callback turns each ProtoService state change into a sendConnectionState
                // event. On "connected" it also records a device access log for the gateway that
                // actually connected, which may differ from gatewayUUID.
                await _protoService.Connect(agentName, gatewayUUID, (message, agent, connectedGatewayUUID) =>
                {
                    OnServiceModuleMessage?.Invoke(
                        new ServiceModuleMessageEventArgs("sendConnectionState", agentName, message, connectedGatewayUUID));
                    if (message == "connected")
                        SendDeviceAccessLog(connectedGatewayUUID);
                    return true;
                }, otp, replaceDeviceId);
                StartDevicePosture(false);
            }
            else
            {
                // Logout waits for the handler's task so logout handling finishes before Connect
                // returns. No posture restart follows, since the session is ending.
                if (devicePostureCheckStatus.Result == PostureResult.Logout)
                {
                    if (OnServiceModuleMessage != null)
                    {
                        await OnServiceModuleMessage.Invoke(new ServiceModuleMessageEventArgs("expiredLogOut"));
                    }
                }
                else
                {
                    // Any other non-success result, such as a failed posture check, is reported as
                    // postureCheckDisconnect with the posture message, and checks resume without
                    // connecting.
                    OnServiceModuleMessage?.Invoke(new ServiceModuleMessageEventArgs("sendRespondToApp",
                        MessageCommandExtensions.BuildMessage(ServiceEvent.postureCheckDisconnect,
                            devicePostureCheckStatus.Message)));
                    await StartDevicePosture(false);
                }
            }
        }
        catch (SlotsRequiredException ex)
        {
            // The connected slots are serialized to JSON so the app can offer a choice. The last
            // field is the persistent flag written as the text "true" or "false".
            if (respond)
            {
                var slotsJson = JsonSerializer.Serialize(ex.ConnectedSlots);
                var canReplace = _protoService.GetPersistent();
                OnServiceModuleMessage?.Invoke(new ServiceModuleMessageEventArgs("sendRespondToApp",
                    MessageCommandExtensions.BuildMessage(ServiceEvent.slotsRequired,
                        slotsJson, agentName, gatewayUUID, canReplace ? "true" : "false")));
            }

            await StartDevicePosture(false);
        }
        catch (NoSlotAvailableException ex)
        {
            if (respond)
            {
                OnServiceModuleMessage?.Invoke(new ServiceModuleMessageEventArgs("sendRespondToApp",
                    MessageCommandExtensions.BuildMessage(ServiceEvent.noSlotAvailable, ex.Message)));
            }

            await StartDevicePosture(false);
        }
        catch (MfaRequiredException)
        {
            if (respond)
            {
                OnServiceModuleMessage?.Invoke(new ServiceModuleMessageEventArgs("sendRespondToApp",
                    MessageCommandExtensions.BuildMessage(ServiceEvent.connectionStatusUpdate, agentName, "mfarequired",
                        gatewayUUID)));
            }

            await StartDevicePosture(false);
        }
        catch (MfaCodeForbiddenException)
        {
            if (respond)
            {
                OnServiceModuleMessage?.Invoke(new ServiceModuleMessageEventArgs("sendRespondToApp",
                    MessageCommandExtensions.BuildMessage(ServiceEvent.connectionStatusUpdate, agentName, "mfaforbidden",
                        gatewayUUID)));
            }

            await StartDevicePosture(false);
        }
        catch (RefreshTokenExpiredException)
        {
            if (OnServiceModuleMessage != null)
            {
                await OnServiceModuleMessage.Invoke(new ServiceModuleMessageEventArgs("expiredLogOut"));
            }
        }
        catch (Exception ex)
        {
            _logger.Debug(ex);
            if (respond)
            {
                OnServiceModuleMessage?.Invoke(new ServiceModuleMessageEventArgs("sendRespondToApp",
                    MessageCommandExtensions.BuildMessage(ServiceEvent.connectionStatusUpdate, agentName, "error",
                        gatewayUUID)));
            }

            await StartDevicePosture(false);
        }
    }

    /// <summary>
    /// The callback handed to DeviceAccessLog raises expiredLogOut whenever ProtoService invokes
    /// it. The default empty gatewayUUID is passed through unchanged.
    /// </summary>
    private void SendDeviceAccessLog(string gatewayUUID = "")
    {
        _protoService.DeviceAccessLog(() =>
        {
            OnServiceModuleMessage?.Invoke(new ServiceModuleMessageEventArgs("expiredLogOut"));
            return true;
        }, gatewayUUID);
    }

    /// <summary>
    /// The default true is used by RestartDevicePosture. Every connect path passes false instead.
    /// </summary>
    public async Task StartDevicePosture(bool immediately = true)
    {
        await _clientService.StartDeviceInventoryAndPostureCheck(immediately);
    }

    /// <summary>
    /// The stop-then-start order ensures at most one set of checks is running after a restart.
    /// </summary>
    public async Task RestartDevicePosture()
    {
        _clientService.StopAllDevicePosture();
        await StartDevicePosture();
    }

    public string[] GetConnectionData()
    {
        return _protoService.GetConnectionData();
    }

    public ConnectionStatus GetConnectionStatus()
    {
        return _protoService.GetConnectionStatus();
    }

    public string GetUserUUID()
    {
        return _authService.GetUserUUID();
    }

    public string? GetDeviceUUID()
    {
        return _clientService.GetDeviceUUID();
    }

    public string GetAppVersion()
    {
        return _clientService.GetAppVersion();
    }

    /// <summary>
    /// Unlike the constructor, this updates both APIClient and ClientService, keeping the version
    /// used in API calls and the one ClientService reports in step.
    /// </summary>
    public void SetAppVersion(string appVersion)
    {
        _apiClient.SetAppVersion(appVersion);
        _clientService.SetAppVersion(appVersion);
    }

    public string GetOS()
    {
        return _clientService.GetOS();
    }

    public void SetDeviceInfo(string appVersion, string deviceUUID, string os)
    {
        _protoService.SetDeviceInfo(appVersion, deviceUUID, os);
    }

    public void SetHeaderInformations(string deviceUUID)
    {
        _apiClient.SetHeaderInformations(deviceUUID);
    }

    public string GetClientID()
    {
        return _clientService.GetClientID();
    }

    public void SetAuthorizationDetails(string clientID, string userSid, string deviceAccountUsername)
    {
        _clientService.SetAuthorizationDetails(clientID, userSid, deviceAccountUsername);
    }

    public string GetTeamName()
    {
        return _clientService.GetTeamName();
    }

    public string GetUserName()
    {
        return _clientService.GetUserName();
    }

    public void SetTeamName(string teamName)
    {
        _clientService.SetTeamName(teamName);
    }

    public void SetUserName(string userName)
    {
        _clientService.SetUserName(userName);
    }

    public async Task<UserData> GetUserResult()
    {
        return await _clientService.GetUserResult();
    }

    /// <summary>
    /// Follows Connect's shape for moving an existing connection. It has no respond flag, so every
    /// failure is reported, and MFA is handled through ignoreMfa and otp rather than separate catch
    /// blocks.
    /// </summary>
    public async Task ReconnectToOtherGateway(string agentName, string gatewayUUID, bool ignoreMfa = false, string? otp = null)
    {
        try
        {
            _clientService.StopAllDevicePosture();

            var devicePostureCheckStatus = await _clientService.GetDevicePostureCheckStatusBeforeConnection();

            // Logout is checked before Success. Any other result sends forcedDisconnect, because
            // an existing connection is being moved. Connect sends postureCheckDisconnect instead in
            // this case.
            if (devicePostureCheckStatus.Result == PostureResult.Logout)
            {
                // Returning here skips the posture restart, as Connect does for Logout.
                if (OnServiceModuleMessage != null)
                {
                    await OnServiceModuleMessage.Invoke(new ServiceModuleMessageEventArgs("expiredLogOut"));
                }

                return;
            }

            if (devicePostureCheckStatus.Result == PostureResult.Success)
            {
                await _protoService.ReconnectToOtherGateway(agentName, gatewayUUID,
                    (message, agent, connectedGatewayUUID) =>
                    {
                        OnServiceModuleMessage?.Invoke(new ServiceModuleMessageEventArgs("sendConnectionState",
                            agentName, message, connectedGatewayUUID));
                        if (message == "connected")
                            SendDeviceAccessLog(connectedGatewayUUID);
                        return true;
                    }, ignoreMfa, otp);
                StartDevicePosture(false);
            }
            else
            {
                // Any non-success result other than Logout is sent as forcedDisconnect with the
                // posture message, because an existing connection is affected.
                OnServiceModuleMessage?.Invoke(new ServiceModuleMessageEventArgs("forcedDisconnect",
                    devicePostureCheckStatus.Message));
                await StartDevicePosture(false);
            }
        }
        catch (RefreshTokenExpiredException)
        {
            if (OnServiceModuleMessage != null)
            {
                await OnServiceModuleMessage.Invoke(new ServiceModuleMessageEventArgs("expiredLogOut"));
            }
        }
        catch (NoSlotAvailableException ex)
        {
            OnServiceModuleMessage?.Invoke(new ServiceModuleMessageEventArgs("sendRespondToApp",
                MessageCommandExtensions.BuildMessage(ServiceEvent.noSlotAvailable, ex.Message)));
            await StartDevicePosture(false);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex);
            OnServiceModuleMessage?.Invoke(new ServiceModuleMessageEventArgs("sendRespondToApp",
                MessageCommandExtensions.BuildMessage(ServiceEvent.connectionStatusUpdate, agentName, "error",
                    gatewayUUID)));
            await StartDevicePosture(false);
        }
    }

    /// <summary>
    /// With respond false, every app message is suppressed, both the status updates from
    /// ProtoService and the fallback below. The respond and removeData flags are also passed on to
    /// ProtoService.
    /// </summary>
    public async Task Disconnect(bool respond = true, bool removeData = true)
    {
        try
        {
            await _protoService.Disconnect(message =>
            {
                if (respond)
                    OnServiceModuleMessage?.Invoke(new ServiceModuleMessageEventArgs("sendRespondToApp",
                        MessageCommandExtensions.BuildMessage(ServiceEvent.connectionStatusUpdate, "", message, "")));
                return true;
            }, respond, removeData);
        }
        catch (Exception)
        {
            // Any exception is reported as a plain disconnected status with agent name "none", so
            // the app does not stay in a connecting or connected state.
            if (respond)
                OnServiceModuleMessage?.Invoke(new ServiceModuleMessageEventArgs("sendRespondToApp",
                    MessageCommandExtensions.BuildMessage(ServiceEvent.connectionStatusUpdate, "none", "disconnected", "")));
        }
    }

    /// <summary>
    /// Starts a background reconnect only when persistence is enabled and ProtoService holds saved
    /// connection data; otherwise it only logs both flags. It returns straight away, and the task's
    /// outcome is visible only through events and the log.
    /// </summary>
    public void PersistentConnection()
    {
        if (_protoService.GetPersistent() && _protoService.IsThereConnectionData())
        {
            // A new source is created on each call, and Connect only cancels the latest one. The
            // token passed to Task.Run only prevents a task that has not yet started from running;
            // once the body is running, it checks the token before it connects.
            _persistentToken = new CancellationTokenSource();
            var persistentToken = _persistentToken.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    // The wait for internet access and the posture check can take a long time,
                    // which is why cancellation is checked only after both.
                    await _internetConnection.WaitUntilInternetIsAvailable();

                    _clientService.StopAllDevicePosture();

                    var devicePostureCheckStatus =
                        await _clientService.GetDevicePostureCheckStatusBeforeConnection();
                    _logger.Info("Connection data for Persistent are available");

                    // A connect by the user while this body waited has taken over.
                    if (persistentToken.IsCancellationRequested)
                        return;

                    if (devicePostureCheckStatus.Result == PostureResult.Success)
                    {
                        // PersistentConnect is not awaited. The continuation runs only if it
                        // faults and logs the base exception, so a failure does not go unnoticed
                        // as an unobserved task exception.
                        _ = _protoService.PersistentConnect((message, agentName, connectedGatewayUUID) =>
                        {
                            OnServiceModuleMessage?.Invoke(
                                new ServiceModuleMessageEventArgs("sendConnectionState", agentName, message,
                                    connectedGatewayUUID));
                            if (message == "connected")
                                SendDeviceAccessLog(connectedGatewayUUID);
                            return true;
                        }).ContinueWith(
                            t => _logger.Warn($"PersistentConnect task faulted: {t.Exception!.GetBaseException()}"),
                            CancellationToken.None,
                            TaskContinuationOptions.OnlyOnFaulted,
                            TaskScheduler.Default);
                        StartDevicePosture(false);
                    }
                    else if (devicePostureCheckStatus.Result == PostureResult.Logout)
                    {
                        if (OnServiceModuleMessage != null)
                        {
                            // The separate command name expiredLogOutPersistent lets the handler
                            // tell a logout found during a background reconnect from one caused by
                            // user action.
                            await OnServiceModuleMessage.Invoke(new ServiceModuleMessageEventArgs("expiredLogOutPersistent"));
                        }
                    }
                    else
                    {
                        _logger.Info("Posture check failed - unable to connect using persistent");
                    }
                }
                catch (RefreshTokenExpiredException)
                {
                    _logger.Debug("ClientMessenger-Persistent Unauthorized");
                }
                catch (NoSuchTokenException)
                {
                    _logger.Debug("ClientMessenger-Persistent NoSuchToken");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }, persistentToken);
        }
        else
        {
            _logger.Debug("Persistent is " + _protoService.GetPersistent() + " connection data is " +
                          _protoService.IsThereConnectionData());
        }
    }

    /// <summary>
    /// Only the exact, case-sensitive string "true" turns persistence on. Any other value,
    /// including "True" or null, turns it off.
    /// </summary>
    public void SetPersistent(string persistent)
    {
        if (persistent == "true")
            _protoService.SetPersistent(true);
        else
            _protoService.SetPersistent(false);
    }

    /// <summary>
    /// Stops posture checks and disconnects silently before revoking tokens, so no status messages
    /// reach the app during logout.
    /// </summary>
    public async Task LogOutClient()
    {
        // Captured before the await so the check below can detect a login that happened meanwhile.
        // If it was null at the start, the check is skipped and logout always continues.
        var sessionRefreshToken = GetCurrentRefreshToken();
        _clientService.StopAllDevicePosture();
        await Disconnect(false);

        // A newer login may have arrived while Disconnect was awaiting.
        // If the refresh token changed, skip tearing down the new session.
        if (sessionRefreshToken is not null &&
            sessionRefreshToken != GetCurrentRefreshToken())
        {
            _logger.Info("Skipping logout - newer login replaced the session");
            return;
        }

        // A failed revoke is logged but does not stop the local cleanup. Login data is cleared and
        // the certificate removed either way.
        try
        {
            await _authService.RevokeToken();
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }

        _authService.ClearLoginData();
        _protoService.UninstallCertificate();
    }

    /// <summary>
    /// Makes a server round trip for the user data. The logger's debug setting follows the server
    /// flag, which is also returned to the caller.
    /// </summary>
    public async Task<bool> SetDebugMode()
    {
        var userData = await _clientService.GetUserResult();
        _logger.SetDebugMode(userData.DebugMode);
        return userData.DebugMode;
    }

    public async Task EnterSleepMode()
    {
        await _protoService.EnterSleepMode();
    }

    public void AwakeFromSleepMode(Func<string, string, string, bool> sendMessage)
    {
        _protoService.AwakeFromSleepMode(sendMessage);
    }

    public void SetUpdateMode(bool isUpdating)
    {
        _isUpdating = isUpdating;
        _logger.Info($"Update mode set to: {isUpdating}");
    }

    public bool GetPersistent()
    {
        return _protoService.GetPersistent();
    }

    public string? GetCurrentAccessToken()
    {
        return _authService.GetAccessToken()?.Token;
    }

    public string? GetCurrentRefreshToken()
    {
        return _authService.GetCurrentRefreshToken();
    }

    /// <summary>
    /// Builds the AccessToken from the token string alone, so its expiry comes from AccessToken's
    /// one-argument constructor instead of an explicit value.
    /// </summary>
    public void SetAccessTokenAfterUpdate(string accessToken)
    {
        var token = new AccessToken(accessToken);
        _authService.SetAccessToken(token);
        _logger.Info("Access token set after update");
    }

    /// <summary>
    /// Encoding.ASCII replaces each non-ASCII character with '?', so inputs that differ only in
    /// such characters hash the same. Convert.ToHexString gives 32 uppercase hex characters for the
    /// 16-byte digest. Any exception is logged and a fixed string is returned in place of a hash.
    /// </summary>
    public string CreateMD5(string input)
    {
        try
        {
            // Use input string to calculate MD5 hash
            using var md5 = MD5.Create();
            var inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            var hashBytes = md5.ComputeHash(inputBytes);
            return Convert.ToHexString(hashBytes); // .NET 5 +
        }
        catch (Exception exception)
        {
            _logger.Error(exception);
            return "123456789";
        }
    }

    /// <summary>
    /// Without persistence, posture checks stop and the connection is dropped silently. With
    /// persistence, checks stop only if already disconnected, and a live persistent connection is
    /// left untouched.
    /// </summary>
    public async Task ClientDisconnect()
    {
        if (!_protoService.GetPersistent())
        {
            _clientService.StopAllDevicePosture();
            await Disconnect(false);
        }
        else if (_protoService.GetConnectionStatus() == ConnectionStatus.Disconnected)
        {
            _clientService.StopAllDevicePosture();
        }
    }

    /// <summary>
    /// Every failure ends in a log entry and an early return, never an exception to the caller. The
    /// executable must exist and HaveSameCertificate must accept it before it is started in the
    /// session of the stored user SID.
    /// </summary>
    public void LaunchClientApp()
    {
        try
        {
            var clientPath = ResolveClientPath();
            if (clientPath is null)
                return;

            if (!_certificateVerifier.HaveSameCertificate(clientPath))
            {
                _logger.Warn($"Certificate verification failed: {clientPath}");
                return;
            }

            var userSid = _clientService.GetUserSid();
            // The command line repeats the quoted path as argument zero and adds --focus. The
            // executable's own folder is used as the working directory.
            var pid = UserSessionProcessLauncher.Launch(
                clientPath,
                $"\"{clientPath}\" --focus",
                Path.GetDirectoryName(clientPath),
                userSid);
            _logger.Info("Client app launched");
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to launch client app: {ex.Message}");
        }
    }

    /// <summary>
    /// Looks three directories above the base directory. For example, a base of C:\A\B\C\D\
    /// resolves to C:\A\TordeTra.exe. It returns null and logs the full path when no file exists
    /// there.
    /// </summary>
    private string? ResolveClientPath()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var path = Path.GetFullPath(Path.Combine(baseDir, "..\\..\\..\\", "TordeTra.exe"));
        if (!File.Exists(path))
        {
            _logger.Warn($"Client not found: {path}");
            return null;
        }

        _logger.Info($"Client path resolved");
        return path;
    }
}
