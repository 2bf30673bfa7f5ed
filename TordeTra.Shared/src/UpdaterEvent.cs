/*
 * Updater events: update-check progress and results, install outcome, plus ping, token, device
 * UUID and app state messages.
 */
namespace TordeTra.Shared;

public enum UpdaterEvent
{
    ping,
    updateReady,
    updateFound,
    checkingUpdate,
    noUpdate,
    updateError,
    installationCompleted,
    installationFailed,
    forceInstallUpdate,
    issueNewToken,
    getDeviceUUID,
    getAppState
}
