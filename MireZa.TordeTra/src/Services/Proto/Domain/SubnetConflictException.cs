namespace MireZa.TordeTra.Services.Proto.Domain;

/// <summary>
/// Thrown by an agent when the tunnel's subnet clashes with a local network.
/// </summary>
public class SubnetConflictException : Exception
{
    public SubnetConflictException(string message) : base(message)
    {
    }
}
