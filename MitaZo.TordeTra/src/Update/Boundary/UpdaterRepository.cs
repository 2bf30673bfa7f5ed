/*
 * Passes update channel and pending-update reads and writes straight through to an injected
 * IUpdaterStorage, adding no caching or checks of its own.
 */
using MitaZo.TordeTra.Main.Storage.Models;
using MitaZo.TordeTra.Update.Domain;

namespace MitaZo.TordeTra.Update.Boundary;

public class UpdaterRepository
{
    private readonly IUpdaterStorage _storage;

    public UpdaterRepository(IUpdaterStorage storage)
    {
        _storage = storage;
    }

    public string GetChannel() {
        return _storage.GetChannel();
    }

    public void SetChannel(string channel) {
        _storage.SetChannel(channel);
    }
    
    public PendingUpdate? GetPendingUpdate() {
        return _storage.GetPendingUpdate();
    }

    public void SetPendingUpdate(PendingUpdate pendingUpdate) {
        _storage.SetPendingUpdate(pendingUpdate);
    }

    public void ClearPendingUpdate() {
        // Clearing stores null rather than deleting anything, so the storage's handling of null
        // decides what GetPendingUpdate returns next.
        _storage.SetPendingUpdate(null);
    }
}
