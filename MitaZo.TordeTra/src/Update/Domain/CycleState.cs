namespace MitaZo.TordeTra.Update.Domain;

/// <summary>
/// The running update cycle: its cancellation source, phase, and the channel and version it is
/// working on (null until the manifest is known)
/// </summary>
public class CycleState
{
    public required CancellationTokenSource Cts { get; init; }
    public CyclePhase Phase { get; set; }
    public string? Channel { get; set; }
    public string? Version { get; set; }
}
