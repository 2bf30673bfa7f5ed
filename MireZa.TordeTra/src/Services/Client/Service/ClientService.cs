/*
 * Runs the client's periodic device inventory and device posture check, and gives access to the
 * client's stored identity and settings. StartDeviceInventoryAndPostureCheck reads the team
 * intervals, or fixed fallbacks when offline, and starts two timers. Each timer callback hands its
 * work to its own TaskManager, and in-progress flags drop a tick that overlaps a run still going.
 * Results become the OnTokenExpired or OnPostureCheckFailed events. Posture passes alternate
 * between online passes, which fetch requirements from the server, and offline passes, which reuse
 * the cached requirements and send only when the rule results changed. StopAllDevicePosture halts
 * the timers and tasks and resets the shared flags and counter.
 */
using System.Text.Json;
using TordeTra.Shared;
using MireZa.TordeTra.Main;
using MireZa.TordeTra.Services.Client.Domain.Models;
using MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs;
using MireZa.TordeTra.Services.Proto.Domain.Models;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Win32;
using MireZa.TordeTra.Services.Client.Boundary;
using MireZa.TordeTra.Services.Client.Domain;
using System.Security.Principal;
using TordeTra.Shared.API.Models;
using System.Collections.Generic;
using System;
using System.Threading;
using System.Threading.Tasks;
using Sentry;
using OVPNConfig = MireZa.TordeTra.Services.Proto.Boundary.Protocols.Configs.OVPNConfig;

namespace MireZa.TordeTra.Services.Client.Service;

/// <summary>
/// Reported to Sentry by SetDeviceUUID when neither the repository nor PeriodicCheck yields a
/// device ID. It is captured there and never thrown.
/// </summary>
public class DetermineUUIDException : Exception
{
    public DetermineUUIDException(string message) : base(message)
    {
    }
}

/// <summary>
/// Outcome of one inventory or posture run. Message holds the failure text that
/// DevicePostureCheckTask passes to OnPostureCheckFailed, and it is an empty string when not given.
/// </summary>
public class DevicePostureResult
{
    public DevicePostureResult(PostureResult result)
    {
        Result = result;
        Message = "";
    }

    public DevicePostureResult(PostureResult result, string message)
    {
        Result = result;
        Message = message;
    }

    [System.Text.Json.Serialization.JsonPropertyName("result")]
    public PostureResult Result { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("message")]
    public string Message { get; set; }
}

/// <summary>
/// Posture as evaluated locally by PeriodicCheck.GetPostureToCheck. The last one sent is kept so
/// that offline passes can compare fresh rule results against it.
/// </summary>
public class PostureToCheckResult
{
    public PostureToCheckResult(bool geoRestrictions, RuleResult[]? devicePostureCheck,
        List<CustomResult>? torrents)
    {
        GeoRestrictions = geoRestrictions;
        DevicePostureCheck = devicePostureCheck;
        Torrents = torrents;
    }
    
    public bool GeoRestrictions { get; set; }

    public RuleResult[]? DevicePostureCheck { get; set; }

    public List<CustomResult>? Torrents { get; set; }
}

public class ClientService
{
    private readonly Logger _logger;
    private readonly ClientRepository _clientRepository;
    private readonly WebApiTeamClient _webApiTeamClient;
    private readonly WebApiDeviceInventory _webApiDeviceInventory;
    private readonly InternetConnection _internetConnection;
    private readonly PeriodicCheck _periodicCheck;
    /// <summary>
    /// Created anew each time a run starts. StopAllDevicePosture parks both timers with
    /// Timeout.Infinite rather than disposing them.
    /// </summary>
    private Timer _inventoryTimer;
    private Timer _postureCheckTimer;
    /// <summary>
    /// Each manager owns the running task of one kind, so StopAllDevicePosture can end it through
    /// EndTask.
    /// </summary>
    private TaskManager _inventoryManager;
    private TaskManager _postureCheckManager;

    /// <summary>
    /// Requirements from the last online pass, reused by offline passes. Until the first online
    /// pass it is a default instance.
    /// </summary>
    private DeviceRequirements _temporaryRequirements = new DeviceRequirements();
    /// <summary>
    /// Baseline for offline comparisons, replaced just before each send. Its lists are null until
    /// the first send.
    /// </summary>
    private PostureToCheckResult _temporaryPostureToCheckResult = new PostureToCheckResult(false, null, null);
    /// <summary>
    /// These skip a timer tick while the previous run of the same kind has not yet cleared its
    /// flag.
    /// </summary>
    private bool _inventoryInProgress = false;
    private bool _postureCheckInProgress = false;
    /// <summary>
    /// True between start and stop, so a second StartDeviceInventoryAndPostureCheck only logs.
    /// </summary>
    private bool _postureIsRunning = false;
    private bool _firstTime = true;
    /// <summary>
    /// Passes since the last send or reset. A pass is online when this count modulo
    /// _postureCheckIteration is 0.
    /// </summary>
    private int _postureCheckCount = 0;
    /// <summary>
    /// Online interval divided by offline interval. With the fallback values, 30 / 5 = 6, so one
    /// pass in six fetches requirements.
    /// </summary>
    private int _postureCheckIteration;
    private int _windowsLockScreenTimeout;
    
    /// <summary>
    /// Cached by SetDeviceUUID and sent with every posture result.
    /// </summary>
    private string _deviceID;
    public event Action OnTokenExpired;
    public event Action<string> OnPostureCheckFailed;
    
    public ClientService(Logger logger,
        ClientRepository clientRepository,
        WebApiDeviceInventory webApiDeviceInventory,
        WebApiTeamClient webApiTeamClient,
        InternetConnection internetConnection,
        PeriodicCheck periodicCheck)
    {
        _logger = logger;
        _clientRepository = clientRepository;

        _periodicCheck = periodicCheck;
        _webApiDeviceInventory = webApiDeviceInventory;
        _webApiTeamClient = webApiTeamClient;

        _internetConnection = internetConnection;

        _inventoryManager = new TaskManager();
        _postureCheckManager = new TaskManager();
    }
    public string GetOS()
    {
        return _periodicCheck.GetOS();
    }
    /// <summary>
    /// Refreshes the online/offline ratio and the lock screen threshold without touching the
    /// timers, ahead of a one-off check.
    /// </summary>
    private async Task GetDeviceInventoryAndPostureCheckIntervals()
    {
        TeamData teamResult = await GetTeamResult();
        // Integer division drops the remainder, so 32 / 5 also gives 6.
        _postureCheckIteration = teamResult.DevicePostureCheckInterval / teamResult.OfflineDevicePostureCheckInterval;
        _windowsLockScreenTimeout = teamResult.WindowsLockScreenTimeout;
        _periodicCheck.UpdateThresholdLockScreen(_windowsLockScreenTimeout);
    }
    /// <summary>
    /// Starts both timers once per run. With immediately false, the first tick waits one full
    /// interval instead of firing at once.
    /// </summary>
    public async Task StartDeviceInventoryAndPostureCheck(bool immediately = true)
    {
        if (!_postureIsRunning)
        {
            // Resetting this makes the first posture pass of a new run report firstTime to
            // PeriodicCheck.
            _firstTime = true;
            _postureIsRunning = true;
            TeamData teamResult = await GetTeamResult();
            _windowsLockScreenTimeout = teamResult.WindowsLockScreenTimeout;
            _periodicCheck.UpdateThresholdLockScreen(_windowsLockScreenTimeout);
            _postureCheckCount = 0;
            int startInventory = 0;
            int startPostureCheck = 0;

            if (!immediately)
            {
                startInventory = teamResult.DeviceInfoInterval;
                startPostureCheck = teamResult.OfflineDevicePostureCheckInterval;
            }

            _postureCheckIteration = teamResult.DevicePostureCheckInterval / teamResult.OfflineDevicePostureCheckInterval;

            // Intervals are minutes converted to milliseconds, so a DeviceInfoInterval of 30 gives
            // 1,800,000 ms. The callbacks run on the thread pool and only hand work to a
            // TaskManager.
            _inventoryTimer = new Timer(InventoryTimerCallback, null, startInventory * 60 * 1000,
                teamResult.DeviceInfoInterval * 60 * 1000);
            _postureCheckTimer = new Timer(PostureCheckTimerCallback, null, startPostureCheck * 60 * 1000,
                    teamResult.OfflineDevicePostureCheckInterval * 60 * 1000);
        }
        else
        {
            _logger.Debug("Posture already running");
        }
    }

    /// <summary>
    /// Timers are parked first so no new tick starts a task, then running tasks are ended. Each
    /// step has its own try so one failure does not skip the rest.
    /// </summary>
    public void StopAllDevicePosture()
    {
        if (_postureIsRunning)
        {
            try
            {
                _inventoryTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (Exception e)
            {
                _logger.Debug(e);
            }

            try
            {
                _postureCheckTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (Exception e)
            {
                _logger.Debug(e);
            }

            try
            {
                _inventoryManager.EndTask();
            }
            catch (Exception e)
            {
                _logger.Debug(e);
            }

            try
            {
                _postureCheckManager.EndTask();
            }
            catch (Exception e)
            {
                _logger.Debug(e);
            }

            // Clearing these lets the next start run both kinds at once and begin with an online
            // pass, because a count of 0 is divisible by any ratio.
            _postureIsRunning = false;
            _inventoryInProgress = false;
            _postureCheckInProgress = false;
            _postureCheckCount = 0;
        }
        else
        {
            _logger.Debug("Posture is not running");
        }
    }

    private void InventoryTimerCallback(object state)
    {
        _inventoryManager.StartTask(DeviceInventoryTask);
    }

    private void PostureCheckTimerCallback(object state)
    {
        _postureCheckManager.StartTask(DevicePostureCheckTask);
    }

    /// <summary>
    /// Runs one inventory unless one is already marked in progress. A Logout result or a
    /// RefreshTokenExpiredException raises OnTokenExpired. Every exit path that entered the run
    /// clears the flag again.
    /// </summary>
    private async Task DeviceInventoryTask(CancellationToken cts)
    {
        try
        {
            if (!_inventoryInProgress)
            {
                _inventoryInProgress = true;
                _logger.Info("Device Inventory Starts");
                DevicePostureResult retVal = await DeviceInventory(cts);
                if (retVal.Result == PostureResult.Logout)
                {
                    OnTokenExpired?.Invoke();
                }
                else
                {
                    _logger.Info("Device Inventory Successfully Collected");
                }

                _inventoryInProgress = false;
            }
            else
            {
                _logger.Debug("Inventory Already in progress");
            }
            
        }
        catch(RefreshTokenExpiredException) 
        {
            OnTokenExpired?.Invoke();
            _inventoryInProgress = false;
        }
        catch (Exception e)
        {
            _logger.Error(e);
            _inventoryInProgress = false;
        }
    }

    /// <summary>
    /// Runs one posture pass unless one is in progress. Logout maps to OnTokenExpired, Failed maps
    /// to OnPostureCheckFailed with its message, and anything else is logged as success.
    /// </summary>
    private async Task DevicePostureCheckTask(CancellationToken cts)
    {
        try
        {
            if (!_postureCheckInProgress)
            {
                _postureCheckInProgress = true;
                _logger.Info("Device Posture Check Starts");

                DevicePostureResult retVal = await DevicePostureCheck(cts, _firstTime);
                // Cleared after the first completed pass, whatever its result, so later passes are
                // never first.
                _firstTime = false;

                if (retVal.Result == PostureResult.Logout)
                {
                    _logger.Info("Device Posture Check Token - Logout");
                    OnTokenExpired?.Invoke();
                }
                else if (retVal.Result == PostureResult.Failed)
                {
                    _logger.Info("Device Posture Check Failed");
                    OnPostureCheckFailed?.Invoke(retVal.Message);
                }
                else
                {
                    _logger.Info("Device Posture Check Successfully");
                }

                _logger.Debug($"DPC COUNT {_postureCheckCount}");
                _postureCheckInProgress = false;
            }
            else
            {
                _logger.Debug("Posture Check Already in progress");
            }
        }
        catch(RefreshTokenExpiredException) 
        {
            OnTokenExpired?.Invoke();
            _postureCheckInProgress = false;
        }
        catch (Exception e )
        {
            _logger.Error(e);
            _postureCheckInProgress = false;
        }
    }

    /// <summary>
    /// One-off check run before connecting, outside the timer flags. Resetting the count makes this
    /// an online pass, the intervals are refreshed first, and firstTime is always true.
    /// </summary>
    public async Task<DevicePostureResult> GetDevicePostureCheckStatusBeforeConnection()
    {
        _postureCheckCount = 0;
        await GetDeviceInventoryAndPostureCheckIntervals();
        return await DevicePostureCheck(CancellationToken.None, true);
    }

    /// <summary>
    /// Waits for internet, then evaluates and sends. DevicePostureCheckFailedException and
    /// NetworkException become Failed with their message. Any other exception becomes Logout, which
    /// callers turn into OnTokenExpired.
    /// </summary>
    private async Task<DevicePostureResult> DevicePostureCheck(CancellationToken cts, bool firstTime)
    {
        try
        {
            if (!cts.IsCancellationRequested)
            {
                await _internetConnection.WaitUntilInternetIsAvailable();
                return await GetAndSendDevicePostureCheck(cts, firstTime);
            }
            else
            {
                _logger.Debug("Posture Check was terminated before send");
                return new DevicePostureResult(PostureResult.Failed);
            }
        } catch(DevicePostureCheckFailedException e)
        {
            return new DevicePostureResult(PostureResult.Failed, e.Message);
        }
        catch (NetworkException e)
        {
            // Network unreachable: posture cannot be evaluated now, so the check is not passed;
            // the next timer pass re-checks.
            _logger.Info("Device Posture Check failed - network unreachable: " + e.Message);
            return new DevicePostureResult(PostureResult.Failed, e.Message);
        }
        catch (Exception e)
        {
            _logger.Error(e);
            return new DevicePostureResult(PostureResult.Logout);
        }
    }

    /// <summary>
    /// With a ratio of 6, the pass at count 0 is online and counts 1 to 5 are offline and reuse
    /// cached requirements. An offline pass returns success without sending when the DPC results
    /// match the last sent ones. Every send resets the count to 1, so the next online fetch falls
    /// on the sixth pass after it.
    /// </summary>
    private async Task<DevicePostureResult> GetAndSendDevicePostureCheck(CancellationToken cts, bool firstTime)
    {
        _logger.Debug($"onlinePostureCheck {_postureCheckCount} % {_postureCheckIteration} == 0");
        // Decided from the count before the increment.
        bool onlinePostureCheck = _postureCheckCount % _postureCheckIteration == 0;
        _postureCheckCount++;

        DeviceRequirements deviceRequirements;

        if (onlinePostureCheck)
        {
            deviceRequirements = await _webApiDeviceInventory.GetDeviceRequirements();
            _temporaryRequirements = deviceRequirements;
        }
        else
        {
            deviceRequirements = _temporaryRequirements;
        }

        // With no rules at all, the pass succeeds without evaluating or sending, and the cached
        // baseline is left unchanged.
        if(
            !deviceRequirements.GeoRestrictions && 
            deviceRequirements.DevicePostureCheck.Length == 0 && 
            deviceRequirements.Torrents.Length == 0
            )
        {
            _logger.Debug("No rules - pass");
            return new DevicePostureResult(PostureResult.Success);
        }

        PostureToCheckResult postureToCheckResult = await _periodicCheck.GetPostureToCheck(deviceRequirements, firstTime);
        
        if (!cts.IsCancellationRequested)
        {
            // Offline passes compare only the DPC list. Geo and torrent results on their own never
            // cause an offline send.
            if (!onlinePostureCheck)
            {
                if (deviceRequirements.DevicePostureCheck.Length != 0)
                {
                    bool compareDPCList = _periodicCheck.CompareLists(_temporaryPostureToCheckResult.DevicePostureCheck,
                        postureToCheckResult.DevicePostureCheck);

                    _logger.Info($"DPC COMPARE: {compareDPCList}");

                    if (compareDPCList)
                    {
                        return new DevicePostureResult(PostureResult.Success);
                    }
                }
                else
                {
                    _logger.Info("DPC succes, no DPC to compare");
                    return new DevicePostureResult(PostureResult.Success);
                }
            }

            // Becomes the baseline before the send, so a later offline pass compares against it
            // even if the server returned false.
            _temporaryPostureToCheckResult = postureToCheckResult;
            DevicePostureCheck DPC =
                new DevicePostureCheck(postureToCheckResult.GeoRestrictions,
                    postureToCheckResult.DevicePostureCheck, postureToCheckResult.Torrents);
            string jsonDPC = JsonSerializer.Serialize(DPC);
            _postureCheckCount = 1;

            _logger.Info("DPC: " + JsonSerializer.Serialize(postureToCheckResult.DevicePostureCheck));
            _logger.Info($"GEO restriction: {postureToCheckResult.GeoRestrictions}");

            bool retVal = await _webApiDeviceInventory.DevicePostureCheckSend(_deviceID, jsonDPC);

            if (retVal)
            {
                return new DevicePostureResult(PostureResult.Success);
            }
            
            return new DevicePostureResult(PostureResult.Failed, "");
        }
        else
        {
            _logger.Debug("Posture Check was terminated before send");
            return new DevicePostureResult(PostureResult.Failed);
        }
    }
    
    /// <summary>
    /// The antivirus list is fetched only when IsClient is false. A fetch error is logged and
    /// collection goes on with a null list. GetPosture sits outside the try, so its exceptions
    /// reach DeviceInventoryTask. Send errors become Failed and never Logout.
    /// </summary>
    private async Task<DevicePostureResult> DeviceInventory(CancellationToken cts)
    {
        _logger.Debug("Inventory start collecting");
        
        List<Antivirus> avList = null;
        
        if (!_periodicCheck.IsClient())
        {
            try
            {
                avList = await _webApiDeviceInventory.GetAvList();
            }
            catch(Exception e)
            {
                _logger.Info(e);
            }
        }
        
        DevicePosture inventory = await _periodicCheck.GetPosture(avList);
        
        try
        {
            if (!cts.IsCancellationRequested)
            {
                await _internetConnection.WaitUntilInternetIsAvailable();
                bool retVal = await _webApiDeviceInventory.DeviceInventory(inventory);
                if (retVal)
                {
                    return new DevicePostureResult(PostureResult.Success);
                }
                
                return new DevicePostureResult(PostureResult.Failed);
            }
            _logger.Debug("Inventory was terminated before send");
            return new DevicePostureResult(PostureResult.Failed);
            
        }
        catch(Exception e)
        {
            _logger.Error(e);
            return new DevicePostureResult(PostureResult.Failed);
        }
    }
    /// <summary>
    /// If no connection is found within two retry attempts, or if any API error occurs, this
    /// returns fixed fallback intervals. The timers treat these as minutes: 30 online, 30
    /// inventory, 5 offline, which gives a ratio of 6.
    /// </summary>
    private async Task<TeamData> GetTeamResult()
    {
        try
        {
            bool internetConnectionResult = await _internetConnection.WaitUntilInternetIsAvailable(retryAttempts: 2);
            if (!internetConnectionResult)
            {
                throw new Exception("No internet - using default team data");
            }
            return await _webApiTeamClient.GetTeam();
        }
        catch (Exception e)
        {
            _logger.Info(e);
            return new TeamData
            {
                DevicePostureCheckInterval = 30,
                DeviceInfoInterval = 30,
                OfflineDevicePostureCheckInterval = 5,
                WindowsLockScreenTimeout = 360
            };
        }
    }

    /// <summary>
    /// Same fallback pattern as GetTeamResult, with debug mode off when the user cannot be fetched.
    /// </summary>
    public async Task<UserData> GetUserResult()
    {
        try
        {
            bool internetConnectionResult = await _internetConnection.WaitUntilInternetIsAvailable(retryAttempts: 2);
            
            if (!internetConnectionResult)
            {
                throw new Exception("No internet - using default user data");
            }
            
            return await _webApiTeamClient.GetUser();
        }
        catch (Exception e)
        {
            _logger.Info(e);
            return new UserData
            {
                DebugMode = false,
            };
        }
    }
    
    /// <summary>
    /// A light posture taken locally is sent to obtain the login token.
    /// </summary>
    public async Task<DeviceLoginToken> GetDeviceLoginToken()
    {
        DevicePostureLight devicePostureLight = _periodicCheck.GetPostureLight();
        return await _webApiDeviceInventory.GetDeviceLoginToken(devicePostureLight);
    }

    public string GetUserSid()
    {
        return _clientRepository.GetUserSid();
    }
    
    /// <summary>
    /// The repository stores the client ID and SID, and PeriodicCheck gets the account name and
    /// SID. The lock screen status is then refreshed for that account.
    /// </summary>
    public void SetAuthorizationDetails(string clientID, string userSid, string deviceAccountUsername)
    {
        _clientRepository.SetAuthorizationDetails(clientID, userSid);
        _periodicCheck.SetValues(deviceAccountUsername, userSid);
        _periodicCheck.UpdateLockScreenStatus(deviceAccountUsername);
    }
    
    public bool GetSIDProblem()
    {
        return _clientRepository.GetSIDProblem();
    }
    
    public void SetSIDProblem(bool value)
    {
        _clientRepository.SetSIDProblem(value);
    }

    public string GetClientID()
    {
        return _clientRepository.GetClientID();
    }

    public string GetTeamName()
    {
        return _clientRepository.GetTeamName();
    }

    public void SetTeamName(string teamName)
    {
        _clientRepository.SetTeamName(teamName);
    }

    public string GetUserName()
    {
        return _clientRepository.GetUserName();
    }

    public void SetUserName(string userName)
    {
        _clientRepository.SetUserName(userName);
    }
    
    public string GetAppVersion()
    {
        return _clientRepository.GetAppVersion();
    }
    
    /// <summary>
    /// PeriodicCheck and the repository both keep the version.
    /// </summary>
    public void SetAppVersion(string appVersion)
    {
        _periodicCheck.SetAppVersion(appVersion);
        _clientRepository.SetAppVersion(appVersion);
    }
    
    /// <summary>
    /// Resolves the ID lazily on first use and returns the cached value afterwards.
    /// </summary>
    public string GetDeviceUUID()
    {
        if (_deviceID != null)
        {
            return _deviceID;
        }
        else
        {
            return SetDeviceUUID();
        }
    }

    /// <summary>
    /// Lookup order is the repository, then PeriodicCheck.GetUUID, then a new upper-case GUID that
    /// is also reported to Sentry. Whichever value wins is written to the repository, PeriodicCheck
    /// and _deviceID.
    /// </summary>
    public string SetDeviceUUID()
    {
        string deviceID = _clientRepository.GetDeviceUUID();
        if (deviceID == null)
        {
            _logger.Info("Need to determine the UUID");
            deviceID = _periodicCheck.GetUUID();
            
            if (deviceID == null)
            {
                SentrySdk.CaptureException(new DetermineUUIDException("DetermineUUIDException"));
                _logger.Info("Problem with determination of UUID - Generating new one");
                Guid tmpGUID = Guid.NewGuid();
                _clientRepository.SetDeviceUUID(tmpGUID.ToString().ToUpper());
                deviceID = tmpGUID.ToString().ToUpper();
            }
        }
        
        _periodicCheck.SetDeviceUUID(deviceID);
        _clientRepository.SetDeviceUUID(deviceID);
        _deviceID = deviceID;
        return deviceID;
    }
}
