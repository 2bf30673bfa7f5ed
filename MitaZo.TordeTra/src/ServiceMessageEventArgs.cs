/*
 * Carries one command name and its string parameters from messenger to broker.
 */
namespace MitaZo.TordeTra;

public record ServiceMessageEventArgs(string Command, string[] Parameters);
