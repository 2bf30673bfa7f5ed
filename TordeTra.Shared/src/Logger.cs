/*
 * Logging contract used by the shared code. It has level methods for strings and exceptions,
 * setters for environment, debug mode and user and team names, and three separate output channels.
 */
namespace TordeTra.Shared;

public enum LoggerEnvironment
{
    Production,
    Local
}

public interface Logger
{
    /// <summary>
    /// Takes the environment as a string, not as LoggerEnvironment.
    /// </summary>
    void SetEnvironment(string environment);
    void SetDebugMode(bool debugMode);
    void SetUsernameTeamname(string userName, string teamName);
    void Info(string message);
    void Info(Exception exception);
    void Warn(string message);
    void Debug(string message);
    void Debug(Exception exception);
    void Debug(string message, Exception exception);
    void Error(Exception exception);
    void OvpnOutput(string message);
    void IkevOutput(string message);
    void WgOutput(string message);
}
