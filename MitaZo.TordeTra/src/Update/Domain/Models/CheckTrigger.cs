namespace MitaZo.TordeTra.Update.Domain.Models;

/// <summary>
/// Source of the check trigger
/// </summary>
public enum CheckTrigger
{
    /// <summary>
    /// Periodic check (every hour)
    /// </summary>
    Periodic,

    /// <summary>
    /// Manual check requested by user
    /// </summary>
    Manual,

    /// <summary>
    /// Triggered when client connects
    /// </summary>
    ClientStart,

    /// <summary>
    /// Triggered on user login
    /// </summary>
    Login
}
