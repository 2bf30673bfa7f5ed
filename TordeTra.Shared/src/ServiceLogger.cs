namespace TordeTra.Shared;

/// <summary>
/// Writes one log file a day, named prefix + date, into baseDir/folder. Debug lines are written
/// only in debug mode or in the Local environment; the tunnel outputs carry their channel's tag.
/// </summary>
public class ServiceLogger : Logger
{
    private readonly object _lock = new();
    private readonly string _prefix;
    private readonly string _directory;
    private LoggerEnvironment _environment = LoggerEnvironment.Production;
    private bool _debugMode;
    private string? _userTeam;

    public ServiceLogger(string prefix, string folder, string baseDir)
    {
        _prefix = prefix;
        _directory = Path.Combine(baseDir, folder);
        Directory.CreateDirectory(_directory);
    }

    public void SetEnvironment(string environment)
    {
        _environment = Enum.TryParse(environment, true, out LoggerEnvironment parsed) ? parsed : LoggerEnvironment.Production;
    }

    public void SetDebugMode(bool debugMode)
    {
        _debugMode = debugMode;
        Write("INFO", "Debug mode " + (debugMode ? "on" : "off"));
    }

    public void SetUsernameTeamname(string userName, string teamName)
    {
        _userTeam = LogMask.Emails(userName) + "@" + teamName;
    }

    public void Info(string message) => Write("INFO", message);
    public void Info(Exception exception) => Write("INFO", exception.ToString());
    public void Warn(string message) => Write("WARN", message);
    public void Debug(string message) { if (IsDebug) Write("DEBUG", message); }
    public void Debug(Exception exception) { if (IsDebug) Write("DEBUG", exception.ToString()); }
    public void Debug(string message, Exception exception) { if (IsDebug) Write("DEBUG", message + " " + exception); }
    public void Error(Exception exception) => Write("ERROR", exception.ToString());
    public void OvpnOutput(string message) => Write("OPENVPN", message);
    public void IkevOutput(string message) => Write("IKEV2", message);
    public void WgOutput(string message) => Write("WIREGUARD", message);

    private bool IsDebug => _debugMode || _environment == LoggerEnvironment.Local;

    private void Write(string level, string message)
    {
        var now = DateTime.Now;
        var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}]{(_userTeam == null ? "" : " [" + _userTeam + "]")} {message}{Environment.NewLine}";
        lock (_lock)
        {
            try
            {
                File.AppendAllText(Path.Combine(_directory, $"{_prefix}{now:yyyy-MM-dd}.log"), line);
            }
            catch (IOException) { }
        }
    }
}
