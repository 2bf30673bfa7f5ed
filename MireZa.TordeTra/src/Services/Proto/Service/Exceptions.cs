/*
 * Declares two exception types that add nothing beyond a message passed to Exception.
 */
using System;

namespace MireZa.TordeTra.Services.Proto.Service;

public class AlreadyDisconnectedException : Exception
{
    /// <summary>
    /// Only a message constructor exists, with no inner-exception overload.
    /// </summary>
    public AlreadyDisconnectedException(string message) : base(message)
    {
    }
}

public class NoAgentWithThisNameException : Exception
{
    public NoAgentWithThisNameException(string message) : base(message)
    {
    }
}
