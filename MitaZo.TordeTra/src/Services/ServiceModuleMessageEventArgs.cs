/*
 * Carries a command name with its string parameters as one immutable record.
 */
namespace MitaZo.TordeTra.Services;

public record ServiceModuleMessageEventArgs(string Command, string[] Parameters);
