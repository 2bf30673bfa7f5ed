/*
 * Routes commands from four sources (the client app, the push websocket, the updater and the
 * service module) to the service module and back out to the messengers as text replies built from
 * event or command names. The constructor stores every dependency and then subscribes one handler
 * per source. Each incoming command is a string matched in a switch, with positional string
 * parameters. Two pieces of state are shared across sources: a log-out flag that lets only the
 * first of several log-out signals act until the next login, and a forced-reconnect gate that
 * folds bursts of gateway pushes into one deferred run. Updater messages also drive the update
 * cycle: state is saved before installing and restored afterwards, together with the adapter and
 * updater checks.
 */
using System;
using System.Threading.Tasks;
using TordeTra.Shared;
using TordeTra.Shared.API;
using TordeTra.Shared.API.Models;
using MireZa.TordeTra.Main;
using MireZa.TordeTra.Messengers;
using MireZa.TordeTra.Services;
using MireZa.TordeTra.Services.Client.Boundary;
using MireZa.TordeTra.Services.Client.Domain;
using MireZa.TordeTra.Services.Client.Domain.Models;
using MireZa.TordeTra.Services.Proto.Service;
using static TordeTra.Shared.MessageCommandExtensions;

namespace MireZa.TordeTra
{
    public class MessageBroker
    {
        private readonly Logger _logger;
        private readonly ClientMessenger _clientMessenger;
        private readonly UpdaterMessenger _updaterMessenger;
        private readonly WebSocketMessenger _webSocketMessenger;
        private readonly UpdaterServiceManager _updaterServiceManager;
        private readonly TapAdapterServiceManager _tapAdapterServiceManager;
        private readonly DcoAdapterServiceManager _dcoAdapterServiceManager;
        private readonly ServiceModule _serviceModule;
        private readonly PreUpdateRepository _preUpdateRepository;
        /// <summary>
        /// _forcedReconnectInProgress is true while a forced reconnect body runs, and
        /// _forcedReconnectPending is true while one DeferredForcedReconnect task sleeps. Both are
        /// only read or written under _forcedReconnectLock, together with _lastForcedReconnectUtc.
        /// </summary>
        private bool _forcedReconnectInProgress;
        private bool _forcedReconnectPending;
        /// <summary>
        /// Set by the first TryBeginLogOut and reset only by this class's LoginCompleted, always
        /// under _logOutLock. IssueAccessToken goes straight to the service module and leaves the
        /// flag as it is.
        /// </summary>
        private bool _logOutHandled;
        private readonly object _forcedReconnectLock = new();
        /// <summary>
        /// MinValue makes the first forced reconnect fall outside the cooldown, because the gap to
        /// the current time is far above 30 seconds.
        /// </summary>
        private DateTime _lastForcedReconnectUtc = DateTime.MinValue;
        // Back-to-back gateway pushes within this window coalesce into one deferred reconnect.
        private static readonly TimeSpan ForcedReconnectCooldown = TimeSpan.FromSeconds(30);
        private readonly object _logOutLock = new();

        public MessageBroker(
            Logger logger,
            ClientMessenger clientMessenger,
            UpdaterMessenger updaterMessenger,
            WebSocketMessenger webSocketMessenger,
            UpdaterServiceManager updaterServiceManager,
            TapAdapterServiceManager tapAdapterServiceManager,
            DcoAdapterServiceManager dcoAdapterServiceManager,
            ServiceModule serviceModule,
            PreUpdateRepository preUpdateRepository)
        {
            _clientMessenger = clientMessenger;
            _updaterMessenger = updaterMessenger;
            _updaterServiceManager = updaterServiceManager;
            _tapAdapterServiceManager = tapAdapterServiceManager;
            _dcoAdapterServiceManager = dcoAdapterServiceManager;
            _logger = logger;
            _preUpdateRepository = preUpdateRepository;
            _serviceModule = serviceModule;
            _webSocketMessenger = webSocketMessenger;

            // Subscription comes after every field is assigned, so a message raised as soon as a
            // handler is attached already finds all dependencies set.
            _clientMessenger.OnClientMessage += HandleClientMessage;
            _webSocketMessenger.OnWebSocketMessage += HandleWebSocketMessage;
            _updaterMessenger.OnUpdaterMessage += HandleUpdaterMessage;
            _serviceModule.OnServiceModuleMessage += HandleServiceModuleMessage;
        }

        // ============================================
        // CLIENT MESSAGE HANDLING
        // ============================================

        private async Task HandleClientMessage(ClientMessageEventArgs args)
        {
            // Commands not listed here fall through silently, unlike the updater and
            // service-module handlers, which log unknown commands. Parameters are positional and
            // read without length checks, so a command with fewer parameters than its case reads
            // throws IndexOutOfRangeException out of this handler.
            switch (args.Command)
            {
                case "loginCompleted":
                    // Expects five parameters in this order: access token, refresh token, team
                    // name, user UUID and access-token lifetime, matching LoginCompleted's
                    // signature.
                    await LoginCompleted(args.Parameters[0], args.Parameters[1], args.Parameters[2], args.Parameters[3], args.Parameters[4]);
                    break;
                case "connect":
                    // Each connect variant stores the persistence flag from the third parameter
                    // before connecting, so the service module already holds it while the
                    // connection is made.
                    _serviceModule.SetPersistent(args.Parameters[2]);
                    await _serviceModule.Connect(args.Parameters[0], args.Parameters[1], null, null, true);
                    break;
                case "connectMfa":
                    _serviceModule.SetPersistent(args.Parameters[2]);
                    // The fourth parameter is passed as is. The fifth is passed only when present
                    // and non-empty, so a four-element message or an empty fifth element passes
                    // null.
                    await _serviceModule.Connect(args.Parameters[0], args.Parameters[1], args.Parameters[3], args.Parameters.Length > 4 && !string.IsNullOrEmpty(args.Parameters[4]) ? args.Parameters[4] : null, true);
                    break;
                case "connectSlots":
                    _serviceModule.SetPersistent(args.Parameters[2]);
                    await _serviceModule.Connect(args.Parameters[0], args.Parameters[1], null, args.Parameters[3], true);
                    break;
                case "reconnect":
                    _serviceModule.SetPersistent(args.Parameters[2]);
                    // ReconnectToOtherGateway is not awaited here, so the handler finishes without
                    // waiting for the reconnect. ForcedReconnect awaits the same call.
                    _serviceModule.ReconnectToOtherGateway(args.Parameters[0], args.Parameters[1]);
                    break;
                case "reconnectMfa":
                    _serviceModule.SetPersistent(args.Parameters[2]);
                    _serviceModule.ReconnectToOtherGateway(args.Parameters[0], args.Parameters[1], false, args.Parameters[3]);
                    break;
                case "disconnect":
                    await _serviceModule.Disconnect();
                    break;
                case "autoLogin":
                    await AutoLogin();
                    break;
                case "issueAccessToken":
                    await IssueAccessToken(true);
                    break;
                case "deviceLoginToken":
                    await GetDeviceLoginToken();
                    break;
                case "logOut":
                    // A logOut that arrives while a log-out is already handled is dropped. The
                    // flag stays set until the next LoginCompleted in this class.
                    if (!TryBeginLogOut())
                    {
                        return;
                    }

                    await LogOutFromClient();
                    break;
                case "manualCheckUpdate":
                    ManualCheckUpdate();
                    break;
                case "installUpdate":
                    InstallUpdate();
                    break;
                case "persistentConnection":
                    PersistentConnection();
                    break;
                case "clientConnected":
                    ClientConnect(args.Parameters[0]);
                    break;
                case "clientDisconnect":
                    await ClientDisconnect();
                    break;
                case "setDeviceInfoAPI":
                    SetDeviceInfoAPI();
                    break;
                case "loginDetails":
                    await LoginDetails(args.Parameters[0], args.Parameters[1]);
                    break;
                case "authorize":
                    Authorize(args.Parameters[0], args.Parameters[1], args.Parameters[2], args.Parameters[3]);
                    break;
            }
        }

        /// <summary>
        /// With no version given, the stored app version is used. When none is stored, the method
        /// returns early and device info and headers stay as they were. Authorize passes the
        /// version from the client, which is stored first.
        /// </summary>
        private void SetDeviceInfoAPI(string appVersion = null)
        {
            if (appVersion == null)
            {
                appVersion = _serviceModule.GetAppVersion();
                if (appVersion == null)
                    return;
            }
            _serviceModule.SetAppVersion(appVersion);

            string uuid = _serviceModule.GetDeviceUUID();
            string os = _serviceModule.GetOS();
            _serviceModule.SetDeviceInfo(appVersion, uuid, os);
            // The same device UUID goes into the device info and the request headers.
            _serviceModule.SetHeaderInformations(uuid);
            _logger.Info("Device API info set");
        }

        /// <summary>
        /// Answers the app with connectionStatusVerification as state, match flag and device UUID.
        /// Example: when connected with stored client ID "A", a request with "B" gives
        /// connected/false and the identity is not changed. A request with "A", or one made while
        /// no ID is stored, gives connected/true. When not connected, the answer is always
        /// disconnected/true. The identity is stored in both true cases.
        /// </summary>
        private void Authorize(string clientID, string appVersion, string environment, string userSid)
        {
            _logger.Info("Connected User SSID (" + userSid + ")");
            // Device info is set before the environment and identity, so the UUID in the answer is
            // the one read after SetDeviceInfoAPI.
            SetDeviceInfoAPI(appVersion);
            _logger.SetEnvironment(environment);
            string deviceUUID = _serviceModule.GetDeviceUUID();
            if (_serviceModule.GetConnectionStatus() == ConnectionStatus.Connected)
            {
                if (_serviceModule.GetClientID() != null)
                {
                    if (clientID != _serviceModule.GetClientID())
                    {
                        _clientMessenger.SendRespondToApp(ServiceEvent.connectionStatusVerification.BuildMessage("connected", "false", deviceUUID));
                        return;
                    }
                }
                _clientMessenger.SendRespondToApp(ServiceEvent.connectionStatusVerification.BuildMessage("connected", "true", deviceUUID));
                SetIdentity(clientID, userSid);
                return;
            }
            _clientMessenger.SendRespondToApp(ServiceEvent.connectionStatusVerification.BuildMessage("disconnected", "true", deviceUUID));
            SetIdentity(clientID, userSid);    
        }

        // LocalSystem (S-1-5-18) and built-in local service SIDs (S-1-5-19 LocalService,
        // S-1-5-20 NetworkService) are service accounts, not real users — never usable as an identity.
        private static bool IsServiceAccountSid(string sid) =>
            sid == "S-1-5-18" || sid == "S-1-5-19" || sid == "S-1-5-20";

        private void SetIdentity(string clientID, string userSid)
        {
            // Falls back to "unknown" when the messenger has no name. The name is stored with the
            // identity and feeds the derived SID below.
            string impersonationUserName = _clientMessenger.GetImpersonationUserName() ?? "unknown";
            // Service-account SIDs leave the stored identity untouched, so earlier details stay in
            // place.
            if (IsServiceAccountSid(userSid))
            {
                _logger.Warn("Ignoring service account SID");
                return;
            }
            if (userSid != "unknown")
            {
                _serviceModule.SetAuthorizationDetails(clientID, userSid, impersonationUserName);
                return;
            }
            _logger.Info("No UserSid");
            // When the client could not name a SID, the SID stored is CreateMD5 of the
            // impersonation name followed by the client ID.
            string md5SID = _serviceModule.CreateMD5(impersonationUserName + clientID);
            _serviceModule.SetAuthorizationDetails(clientID, md5SID, impersonationUserName);
        }

        /// <summary>
        /// When connected, the team is checked before the user. A connection made by another team
        /// reports the stored team name, and one made by another user of the same team reports the
        /// stored user name, both as differentTeamUsername. The logger's user and team are set only
        /// on a full match. When not connected, the given team and user become the stored ones and
        /// the app gets correct/none.
        /// </summary>
        private async Task LoginDetails(string team, string user)
        {
            if (_serviceModule.GetConnectionStatus() == ConnectionStatus.Connected)
            {
                _logger.Info("connected");
                if (team != _serviceModule.GetTeamName())
                {
                    _logger.Info("Different team " + team + "|" + _serviceModule.GetTeamName());
                    _logger.Debug("Different team created this connection.");
                    _clientMessenger.SendRespondToApp(ServiceEvent.checkConnectionCreator.BuildMessage("differentTeamUsername", _serviceModule.GetTeamName()));
                    return;
                }

                if (user != _serviceModule.GetUserName())
                {
                    _logger.Info("Different user " + user + "|" + _serviceModule.GetUserName());
                    _logger.Debug("Different username created this connection.");
                    _clientMessenger.SendRespondToApp(ServiceEvent.checkConnectionCreator.BuildMessage("differentTeamUsername", _serviceModule.GetUserName()));
                    return;
                }

                _clientMessenger.SendRespondToApp(ServiceEvent.checkConnectionCreator.BuildMessage("correct", _serviceModule.GetTeamName()));
                _logger.SetUsernameTeamname(user, team);
            }
            else
            {
                _logger.SetUsernameTeamname(user, team);
                _clientMessenger.SendRespondToApp(ServiceEvent.checkConnectionCreator.BuildMessage("correct", "none"));
                _serviceModule.SetTeamName(team);
                _serviceModule.SetUserName(user);
                // Posture starts only after the team and user are stored. The debug flag from the
                // user result then goes to both the local logger and the updater.
                await _serviceModule.StartDevicePosture(true);
                // Resolve the debug-mode flag once: log it locally and pass it on to the updater.
                UserData userData = await _serviceModule.GetUserResult();
                _logger.SetDebugMode(userData.DebugMode);
                _updaterMessenger.SendDebugMode(userData.DebugMode);
            }
        }

        private void ClientConnect(string connected)
        {
            _updaterMessenger.ClientConnected(connected);
        }

        private async Task ClientDisconnect()
        {
            await _serviceModule.ClientDisconnect();
            // Push notifications are ended only for a non-persistent connection. A persistent one
            // keeps its push channel after the client disconnects.
            if (!_serviceModule.GetPersistent())
            {
                await _webSocketMessenger.EndPushNotifications();
            }
        }

        private void PersistentConnection()
        {
            _serviceModule.PersistentConnection();
        }

        /// <summary>
        /// Both failure paths answer deviceLoginToken with the literal UnknownException in the
        /// token position and the currently stored device UUID, so the app gets the same reply
        /// shape as on success.
        /// </summary>
        private async Task GetDeviceLoginToken()
        {
            try
            {
                DeviceLoginTokenResult deviceLoginTokenResult = await _serviceModule.GetDeviceLoginToken();
                _clientMessenger.SendRespondToApp(ServiceEvent.deviceLoginToken.BuildMessage(deviceLoginTokenResult.DeviceToken.DeviceToken, deviceLoginTokenResult.DeviceUUID));
            }
            catch (DeviceUUIDIsNullException)
            {
                string deviceUUID = _serviceModule.GetDeviceUUID();
                _logger.Info("Can not determine DeviceUUID device login token");
                _clientMessenger.SendRespondToApp(ServiceEvent.deviceLoginToken.BuildMessage("UnknownException", deviceUUID));
            }
            catch (Exception e)
            {
                string deviceUUID = _serviceModule.GetDeviceUUID();
                _logger.Info("Can not determine device login token: " + e.Message);
                _clientMessenger.SendRespondToApp(ServiceEvent.deviceLoginToken.BuildMessage("UnknownException", deviceUUID));
            }
        }

        /// <summary>
        /// Renews from the stored refresh token and completes the login through this class's
        /// LoginCompleted, which also resets the log-out flag and informs the updater and
        /// websocket. Only then does it send autoLoginToken;token;team;userUUID. Every failure
        /// sends autoLoginToken;noSuchToken. Only an expired refresh token also clears login data,
        /// so a missing token or another error leaves it for a later attempt.
        /// </summary>
        private async Task AutoLogin()
        {
            try
            {
                IssueResult result = await _serviceModule.IssueToken();
                string accessToken = result.TokenResponse.AccessToken;
                string expires_in = result.TokenResponse.ExpiresIn;
                // If LoginCompleted throws after the token was issued, the general catch still
                // answers noSuchToken.
                await LoginCompleted(accessToken, result.TokenResponse.RefreshToken, result.TeamName, result.TokenResponse.UserUUID, expires_in);
                _clientMessenger.SendRespondToApp($"autoLoginToken;{result.TokenResponse.AccessToken};{result.TeamName};{result.TokenResponse.UserUUID}");
            }
            catch (NoSuchTokenException)
            {
                _logger.Info("NoSuchToken");
                _clientMessenger.SendRespondToApp($"autoLoginToken;noSuchToken");
            }
            catch (RefreshTokenExpiredException)
            {
                _serviceModule.ClearLoginData();
                _logger.Info("Expired");
                _clientMessenger.SendRespondToApp($"autoLoginToken;noSuchToken");
            }
            catch (Exception e)
            {
                _logger.Info(e);
                _clientMessenger.SendRespondToApp($"autoLoginToken;noSuchToken");
            }
        }

        /// <summary>
        /// With isClient true, both the app (issuedToken;token;expiresIn;team;userUUID) and the
        /// updater are answered. With false, used by the updater's issueNewToken, only the updater
        /// is answered. On failure, the app path sends issuedToken;noSuchToken and tells the
        /// updater to log out, while the updater path only gets a noSuchToken issueToken message.
        /// The service module's LoginCompleted is called with a trailing false, and the local
        /// log-out flag is not reset.
        /// </summary>
        private async Task IssueAccessToken(bool isClient)
        {
            try
            {
                IssueResult result = await _serviceModule.IssueToken();
                await _serviceModule.LoginCompleted(result.TokenResponse.AccessToken, result.TokenResponse.RefreshToken, result.TeamName, result.TokenResponse.UserUUID, result.TokenResponse.ExpiresIn, false);
                if (isClient)
                {
                    _clientMessenger.SendRespondToApp($"issuedToken;{result.TokenResponse.AccessToken};{result.TokenResponse.ExpiresIn};{result.TeamName};{result.TokenResponse.UserUUID}");
                    _updaterMessenger.SendRespondToUpdater(UpdaterCommand.issueToken.BuildMessage(result.TokenResponse.AccessToken, result.TokenResponse.ExpiresIn, result.TeamName, result.TokenResponse.UserUUID));
                    return;
                }

                _updaterMessenger.SendRespondToUpdater(UpdaterCommand.issueToken.BuildMessage(result.TokenResponse.AccessToken, result.TokenResponse.ExpiresIn, result.TeamName, result.TokenResponse.UserUUID));
            }
            catch (NoSuchTokenException)
            {
                _logger.Info("NoSuchToken");
                if (isClient)
                {
                    _clientMessenger.SendRespondToApp($"issuedToken;noSuchToken");
                    _updaterMessenger.SendLogOut();
                    return;
                }

                _updaterMessenger.SendRespondToUpdater(UpdaterCommand.issueToken.BuildMessage("noSuchToken"));
            }
            catch (RefreshTokenExpiredException)
            {
                // Only an expired refresh token clears the stored login data; a missing token or
                // any other error keeps it.
                _serviceModule.ClearLoginData();
                _logger.Info("Expired");
                if (isClient)
                {
                    _clientMessenger.SendRespondToApp($"issuedToken;noSuchToken");
                    _updaterMessenger.SendLogOut();
                    return;
                }

                _logger.Info("Expired");
                _updaterMessenger.SendRespondToUpdater(UpdaterCommand.issueToken.BuildMessage("noSuchToken"));
            }
            catch (Exception e)
            {
                _logger.Info(e);
                if (isClient)
                {
                    _clientMessenger.SendRespondToApp($"issuedToken;noSuchToken");
                    _updaterMessenger.SendLogOut();
                    return;
                }

                _updaterMessenger.SendRespondToUpdater(UpdaterCommand.issueToken.BuildMessage("noSuchToken"));
            }
        }

        /// <summary>
        /// The flag is reset first, so a log-out arriving while the login is still in progress is
        /// handled rather than dropped. The service module completes the login before the updater
        /// and websocket receive the new access token.
        /// </summary>
        private async Task LoginCompleted(string accessToken, string refreshToken, string teamName, string userUUID, string accessTokenExpiresIn)
        {
            lock (_logOutLock)
            {
                _logOutHandled = false;
            }
            await _serviceModule.LoginCompleted(accessToken, refreshToken, teamName, userUUID, accessTokenExpiresIn);

            _updaterMessenger.SendLogIn(new AccessToken(accessToken, accessTokenExpiresIn));
            await _webSocketMessenger.LogIn(accessToken);
        }

        private async Task LogOutFromClient()
        {
            // The service module logs out first, then push notifications end, and the updater is
            // told last.
            await _serviceModule.LogOutClient();
            await _webSocketMessenger.EndPushNotifications();
            _updaterMessenger.SendLogOut();
        }

        private void ManualCheckUpdate()
        {
            _updaterMessenger.ManualCheckUpdate();
        }

        /// <summary>
        /// Both the client messenger and the service module enter update mode before the updater is
        /// asked to install. The installationCompleted and installationFailed updater messages turn
        /// it off again.
        /// </summary>
        private void InstallUpdate()
        {
            _clientMessenger.SetUpdateMode(true);
            _serviceModule.SetUpdateMode(true);
            _updaterMessenger.SendInstallUpdate();
        }

        // ============================================
        // WEBSOCKET MESSAGE HANDLING
        // ============================================

        private async Task HandleWebSocketMessage(WebSocketMessengerEventArgs args)
        {
            // Websocket commands not listed here are ignored without logging.
            switch (args.Command)
            {
                case "expiredLogOut":
                    await ExpiredLogOut();
                    break;
                case "forcedDisconnect":
                    await ForcedDisconnect(args.Parameters[0], args.Parameters[1]);
                    break;
                case "forcedLogOut":
                    await ForcedLogOut(args.Parameters[0], args.Parameters[1]);
                    break;
                case "forcedReconnect":
                    await ForcedReconnect();
                    break;
                case "refreshUser":
                    await RefreshUser();
                    break;
                case "refreshTeam":
                    await RefreshTeam();
                    break;
                case "refreshDevicePostureCheck":
                    await RefreshDevicePostureCheck();
                    break;
                case "forcedResetPinBio":
                    ForcedResetPinBio(args.Parameters[0], args.Parameters[1], args.Parameters[2]);
                    break;
                case "checkAppUpdate":
                    ManualCheckUpdate();
                    break;
            }
        }

        private async Task RefreshUser()
        {
            // refreshUser and refreshTeam do the same work: the app is told to refresh, and the
            // debug flag returned by SetDebugMode is sent to the updater.
            _clientMessenger.SendRespondToApp(ServiceEvent.refreshData.ToMessageString());
            bool debug_mode = await _serviceModule.SetDebugMode();
            _updaterMessenger.SendDebugMode(debug_mode);
        }
        private async Task RefreshTeam()
        {
            _clientMessenger.SendRespondToApp(ServiceEvent.refreshData.ToMessageString());
            bool debug_mode = await _serviceModule.SetDebugMode();
            _updaterMessenger.SendDebugMode(debug_mode);
        }

        private async Task RefreshDevicePostureCheck()
        {
            await _serviceModule.RestartDevicePosture();
        }

        /// <summary>
        /// Tells the app to log out before logging out. ExpiredLogOutPersistent skips that message
        /// but shares the same flag, so whichever log-out path arrives first is the only one that
        /// acts.
        /// </summary>
        private async Task ExpiredLogOut()
        {
            if (!TryBeginLogOut())
            {
                return;
            }

            _clientMessenger.SendRespondToApp(ServiceEvent.logout.ToMessageString());
            await LogOutFromClient();
        }

        /// <summary>
        /// The check and the set happen inside one lock, so two concurrent log-out signals cannot
        /// both get true. Example: when expiredLogOut arrives from the websocket and from the
        /// service module together, the first call returns true and logs out, and the second logs
        /// the skip and returns false.
        /// </summary>
        private bool TryBeginLogOut()
        {
            lock (_logOutLock)
            {
                if (_logOutHandled)
                {
                    _logger.Info("Log out already handled - skipping duplicate");
                    return false;
                }
                _logOutHandled = true;
                return true;
            }
        }

        private async Task ExpiredLogOutPersistent()
        {
            if (!TryBeginLogOut())
            {
                return;
            }

            await LogOutFromClient();
        }

        /// <summary>
        /// Trace: a push at t=0 runs and stamps _lastForcedReconnectUtc when it ends, say at t=5. A
        /// push at t=10 is inside the 30 s window, so it sets the pending flag and starts a
        /// deferred task that wakes at t=40. At t=40, 35 s have passed since the stamp, so the
        /// reconnect runs. A push at t=12 finds the flag already set and only logs.
        /// </summary>
        private async Task ForcedReconnect()
        {
            bool hadExistingConnection;
            lock (_forcedReconnectLock)
            {
                // Only one job runs or waits per cooldown window.
                // Bursts arriving during a reconnect become one deferred run.
                if (_forcedReconnectInProgress || (DateTime.UtcNow - _lastForcedReconnectUtc) < ForcedReconnectCooldown)
                {
                    if (!_forcedReconnectPending)
                    {
                        _forcedReconnectPending = true;
                        // The deferred task runs on the thread pool without await. The pending
                        // flag is set under the lock before the task starts, so no second task is
                        // scheduled while one sleeps.
                        _ = Task.Run(DeferredForcedReconnect);
                    }
                    _logger.Info("Forced reconnect coalesced - single deferred reconnect pending");
                    return;
                }
                _forcedReconnectInProgress = true;
            }
            try
            {
                string[] connectionData = _serviceModule.GetConnectionData();
                // Only the second entry, the gateway position also checked by ForcedDisconnect,
                // decides whether a connection existed. With an empty or null entry, nothing is
                // sent and the method returns.
                hadExistingConnection = !string.IsNullOrEmpty(connectionData[1]);
                if (hadExistingConnection)
                {
                    ConnectionStatus currentStatus = _serviceModule.GetConnectionStatus();
                    // Only Connected or Reconnecting connections are moved; any other status is
                    // left alone even with a gateway stored. ignoreMfa is passed as true here,
                    // which the client's reconnect commands do not do.
                    if (currentStatus == ConnectionStatus.Connected || currentStatus == ConnectionStatus.Reconnecting)
                    {
                        _clientMessenger.SendRespondToApp(ServiceEvent.forcedReconnecting.ToMessageString());
                        await _serviceModule.ReconnectToOtherGateway(connectionData[0], connectionData[1], ignoreMfa: true);
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                _logger.Debug(ex);
                return;
            }
            finally
            {
                // The finally block runs after success, after the early returns and after the
                // catch, so the cooldown restarts from the end of every run, including one that
                // had no gateway to reconnect.
                lock (_forcedReconnectLock)
                {
                    _lastForcedReconnectUtc = DateTime.UtcNow;
                    _forcedReconnectInProgress = false;
                }
            }
        }

        /// <summary>
        /// Sleeps the full cooldown, clears the pending flag and calls ForcedReconnect again. If
        /// another reconnect ran in the meantime and its cooldown has not passed, that call defers
        /// once more instead of running.
        /// </summary>
        private async Task DeferredForcedReconnect()
        {
            await Task.Delay(ForcedReconnectCooldown);
            lock (_forcedReconnectLock)
            {
                _forcedReconnectPending = false;
            }
            await ForcedReconnect();
        }

        /// <summary>
        /// Trace with stored gateway G1: a push with "" or G1 disconnects and tells the app true,
        /// and a push with G2 is only logged. With no stored gateway, the app is told false
        /// whatever the push carries.
        /// </summary>
        private async Task ForcedDisconnect(string cause, string gatewayUUID = "")
        {
            string[] connectionData = _serviceModule.GetConnectionData();
            if (connectionData[1] != "" && (gatewayUUID == "" || connectionData[1] == gatewayUUID))
            {
                _clientMessenger.SendRespondToApp(ServiceEvent.forcedDisconnect.BuildMessage("true", cause));
                await _serviceModule.Disconnect();
            }
            else if (connectionData[1] != "" && gatewayUUID != "")
            {
                _logger.Debug("Still connected disconnect to different GW - " + gatewayUUID + "|" + connectionData[1]);
            }
            else
            {
                _logger.Debug("Already disconnected");
                _clientMessenger.SendRespondToApp(ServiceEvent.forcedDisconnect.BuildMessage("false", cause));
            }
        }

        /// <summary>
        /// When either UUID is empty, the reset is passed to the app without checks. When both are
        /// given, both must equal the stored values; otherwise the reset is only logged.
        /// </summary>
        private void ForcedResetPinBio(string cause, string deviceUUID, string userUUID)
        {
            _logger.Info("ForcedResetPinBio received");
            if (deviceUUID != "" && userUUID != "")
            {
                string userUUIDResult = _serviceModule.GetUserUUID();
                string deviceUUIDResult = _serviceModule.GetDeviceUUID();
                if (deviceUUIDResult != null && deviceUUIDResult == deviceUUID && userUUIDResult != null && userUUIDResult == userUUID)
                {
                    _clientMessenger.SendRespondToApp(ServiceEvent.forcedResetPinBio.BuildMessage(cause));
                    return;
                }
                _logger.Info("Bad device UUID or user UUID");
                return;
            }
            _clientMessenger.SendRespondToApp(ServiceEvent.forcedResetPinBio.BuildMessage(cause));
        }

        /// <summary>
        /// A non-empty device UUID must match the stored one. On a mismatch nothing happens and the
        /// log-out flag stays unset. An empty device UUID applies to this device without a check.
        /// The app gets forcedLogout only when this call wins TryBeginLogOut.
        /// </summary>
        private async Task ForcedLogOut(string cause, string deviceUUID)
        {
            _logger.Info("ForcedLogOut received");
            if (deviceUUID != "")
            {
                string deviceUUIDResult = _serviceModule.GetDeviceUUID();
                if (deviceUUIDResult != null && deviceUUIDResult == deviceUUID)
                {
                    if (TryBeginLogOut())
                    {
                        _clientMessenger.SendRespondToApp(ServiceEvent.forcedLogout.BuildMessage(cause));
                        await LogOutFromClient();
                    }
                }
            }
            else
            {
                if (TryBeginLogOut())
                {
                    _clientMessenger.SendRespondToApp(ServiceEvent.forcedLogout.BuildMessage(cause));
                    await LogOutFromClient();
                }
            }
        }

        /// <summary>
        /// EnterSleepMode, AwakeFromSleepMode and DisconnectForShutdown are public entry points
        /// outside the four message handlers, and each forwards to the service module.
        /// </summary>
        public async Task EnterSleepMode()
        {
            await _serviceModule.EnterSleepMode();
        }

        public void AwakeFromSleepMode()
        {
            // Relays each status passed to the callback as a connectionStatusUpdate to the app, in
            // agent, message, gateway order, and always returns true.
            _serviceModule.AwakeFromSleepMode((string message, string agent, string gatewayUUID) =>
            {
                _clientMessenger.SendRespondToApp(ServiceEvent.connectionStatusUpdate.BuildMessage(agent, message, gatewayUUID));
                return true;
            });
        }

        public async Task DisconnectForShutdown()
        {
            await _serviceModule.Disconnect(false, false);
        }

        // ============================================
        // UPDATER MESSAGE HANDLING
        // ============================================

        private async Task HandleUpdaterMessage(UpdaterMessageEventArgs args)
        {
            _logger.Info("CommunicationService received from Updater: " + args.Command);

            switch (args.Command)
            {
                case "updateReady":
                    // Missing trailing parameters default to "false". With no parameters, nothing
                    // is sent to the client.
                    if (args.Parameters.Length >= 3)
                    {
                        _clientMessenger.SendUpdateReadyToClient(args.Parameters[0], args.Parameters[1], args.Parameters[2]);
                    }
                    else if (args.Parameters.Length >= 2)
                    {
                        _clientMessenger.SendUpdateReadyToClient(args.Parameters[0], args.Parameters[1], "false");
                    }
                    else if (args.Parameters.Length == 1)
                    {
                        _clientMessenger.SendUpdateReadyToClient(args.Parameters[0], "false", "false");
                    }
                    break;

                case "updateFound":
                    // A missing fourth parameter defaults to "true" and a missing third to "".
                    // With fewer than two parameters, nothing is sent.
                    if (args.Parameters.Length >= 4)
                    {
                        _clientMessenger.SendUpdateFoundToClient(args.Parameters[0], args.Parameters[1], args.Parameters[2], args.Parameters[3]);
                    }
                    else if (args.Parameters.Length >= 3)
                    {
                        _clientMessenger.SendUpdateFoundToClient(args.Parameters[0], args.Parameters[1], args.Parameters[2], "true");
                    }
                    else if (args.Parameters.Length >= 2)
                    {
                        _clientMessenger.SendUpdateFoundToClient(args.Parameters[0], args.Parameters[1], "", "true");
                    }
                    break;

                case "checkingUpdate":
                    _clientMessenger.SendCheckingUpdateToClient();
                    break;

                case "noUpdate":
                    _clientMessenger.SendNoUpdateToClient();
                    break;

                case "updateError":
                    if (args.Parameters.Length >= 1)
                    {
                        _clientMessenger.SendUpdateErrorToClient(args.Parameters[0]);
                    }
                    break;

                case "getAppState":
                    // Save state before update starts
                    bool wasConnected = _clientMessenger.GetCurrentAppState();
                    // The state is saved before the updater is answered, so it exists when the
                    // installation starts. installationCompleted and installationFailed read it
                    // back only through GetPreUpdateStateIfRecent.
                    string? currentAccessToken = _serviceModule.GetCurrentAccessToken();
                    _preUpdateRepository.SavePreUpdateState(wasConnected, currentAccessToken);
                    
                    _updaterMessenger.SendRespondToUpdater(UpdaterCommand.appState.ToMessageString());
                    break;

                case "installationCompleted":
                    _logger.Info("Installation completed - restoring pre-update state from local storage");
                    // Update mode is lifted before any restore, undoing what InstallUpdate set on
                    // both objects.
                    _clientMessenger.SetUpdateMode(false);
                    _serviceModule.SetUpdateMode(false);

                    PreUpdateState? preUpdateState = _preUpdateRepository.GetPreUpdateStateIfRecent();

                    if (preUpdateState != null)
                    {
                        _logger.Info("Restoring pre-update state");

                        if (!string.IsNullOrEmpty(preUpdateState.AccessToken))
                        {
                            _serviceModule.SetAccessTokenAfterUpdate(preUpdateState.AccessToken);
                            _logger.Info("Access token restored after update");
                        }

                        // The saved state is cleared once applied, but preUpdateState still holds
                        // its values for the client launch below.
                        _preUpdateRepository.ClearPreUpdateState();
                    }
                    else
                    {
                        _logger.Debug("No recent pre-update state to restore");
                    }

                    // The two adapter checks run one after the other, and each catches its own
                    // failure, so a failed first check never skips the second.
                    try
                    {
                        await _dcoAdapterServiceManager.CheckForUpgrade();
                        _logger.Info("DCO adapter check completed");
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn($"Error checking/updating DCO adapter: {ex.Message}");
                    }

                    try
                    {
                        await _tapAdapterServiceManager.CheckForTapAdapterUpgrade();
                        _logger.Info("TAP adapter check completed");
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn($"Error checking/updating TAP adapter: {ex.Message}");
                    }

                    // CheckForUpdaterUpgrade waits up to 30 seconds each for the service to stop
                    // and to start, so it runs on the thread pool without await. The case goes on
                    // to launch the client without waiting, and failures only reach the log.
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            _updaterServiceManager.CheckForUpdaterUpgrade();
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn($"Post-install updater upgrade failed: {ex.Message}");
                        }
                    });

                    // The client is launched only when a recent state says it was connected; a
                    // stale or missing state leaves it closed.
                    if (preUpdateState != null && preUpdateState.WasClientConnected)
                    {
                        _logger.Info("Launching client app (was connected before update)");
                        _serviceModule.LaunchClientApp();
                    }
                    break;

                case "installationFailed":
                    // A failed installation restores the token and the client like a completed
                    // one, but it runs no adapter checks and does not restart the updater service.
                    _logger.Warn("Installation failed - restoring pre-update state");
                    _clientMessenger.SetUpdateMode(false);
                    _serviceModule.SetUpdateMode(false);

                    // Try to restore state even after failure
                    PreUpdateState? failedState = _preUpdateRepository.GetPreUpdateStateIfRecent();

                    if (failedState != null)
                    {
                        _logger.Info("Restoring state after failed update");

                        if (!string.IsNullOrEmpty(failedState.AccessToken))
                        {
                            _serviceModule.SetAccessTokenAfterUpdate(failedState.AccessToken);
                            _logger.Info("Access token restored after failed update");
                        }

                        if (failedState.WasClientConnected)
                        {
                            _logger.Info("Launching client app (was connected before failed update)");
                            _serviceModule.LaunchClientApp();
                        }

                        _preUpdateRepository.ClearPreUpdateState();
                    }
                    else
                    {
                        _logger.Debug("No recent pre-update state to restore after failure");
                    }
                    break;

                case "forceInstallUpdate":
                    // Only the client messenger enters update mode here, not the service module as
                    // in InstallUpdate. A failure to notify the client is logged at Debug and does
                    // not stop the handler.
                    _clientMessenger.SetUpdateMode(true);

                    if (args.Parameters.Length >= 1)
                    {
                        string updateMessage = args.Parameters[0];
                        try
                        {
                            _clientMessenger.SendInstallUpdateToClient(updateMessage);
                        }
                        catch (Exception ex)
                        {
                            _logger.Debug($"Could not notify client about forced update: {ex.Message}");
                        }
                    }
                    break;

                case "issueNewToken":
                    // Answers only the updater, through the isClient false path of
                    // IssueAccessToken.
                    await IssueAccessToken(false);
                    break;

                case "GetAndSendUUID":
                    GetAndSendUUID();
                    break;

                default:
                    _logger.Info($"Unhandled Updater message: {args.Command}");
                    break;
            }
        }

        private void GetAndSendUUID()
        {
            string uuid = _serviceModule.GetDeviceUUID();
            _updaterMessenger.SendRespondToUpdater(UpdaterCommand.receiveDeviceUUID.BuildMessage(uuid));
        }

        // ============================================
        // SERVICEMODULE MESSAGE HANDLING
        // ============================================

        private async Task HandleServiceModuleMessage(ServiceModuleMessageEventArgs args)
        {
            switch (args.Command)
            {
                case "sendConnectionState":
                    // The parameters arrive as agent, message and gateway UUID, the order
                    // SendConnectionState takes.
                    SendConnectionState(args.Parameters[0], args.Parameters[1], args.Parameters[2]);
                    break;
                case "sendRespondToApp":
                    SendRespondToApp(args.Parameters[0]);
                    break;
                case "expiredLogOut":
                    await ExpiredLogOut();
                    break;
                case "expiredLogOutPersistent":
                    await ExpiredLogOutPersistent();
                    break;
                case "forcedDisconnect":
                    // Only the cause is passed, so gatewayUUID stays empty and any stored gateway
                    // is disconnected.
                    await ForcedDisconnect(args.Parameters[0]);
                    break;

                default:
                    _logger.Info($"Unhandled ServiceModule message: {args.Command}");
                    break;
            }
        }

        private void SendConnectionState(string agent, string message, string gatewayUUID)
        {
            _clientMessenger.SendConnectionState(agent, message, gatewayUUID);
        }

        private void SendRespondToApp(string message)
        {
            _clientMessenger.SendRespondToApp(message);
        }
    }
}
