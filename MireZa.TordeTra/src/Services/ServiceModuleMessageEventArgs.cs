namespace MireZa.TordeTra.Services;

/// <summary>
/// Event args for a service module that has command message and parameters to handle command
/// </summary>
/// <param name="Command">Command from service module</param>
/// <param name="Parameters">Parameters of service module</param>
public record ServiceModuleMessageEventArgs(string Command, params string[] Parameters);
