/*
 * Commands for the updater, covering update checks and installs, login state, device UUID, tokens
 * and debug mode.
 */
namespace TordeTra.Shared;

public enum UpdaterCommand
{
    getUpdate,
    manualCheckUpdate,
    installUpdate,
    logIn,
    logOut,
    clientConnected,
    stop,
    connectToUpdater,
    appState,
    receiveDeviceUUID,
    issueToken,
    forceInstallUpdate,
    setDebugMode
}
