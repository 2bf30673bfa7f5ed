/*
 * Shape of the stored file; a new instance has every field null, and Storage writes that when it
 * creates the file.
 */
namespace MitaZo.TordeTra.Main.Storage.Models;

internal class StorageType
{
    public string DeviceUUID { get; set; }
    public string Channel { get; set; }
    public PendingUpdate? PendingUpdate { get; set; }

    public StorageType()
    {
        DeviceUUID = null;
        Channel = null;
        PendingUpdate = null;
    }
}
