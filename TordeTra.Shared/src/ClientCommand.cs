/*
 * Command names on the client side, covering connect, MFA, slots, login, tokens, logout, updates
 * and handshake.
 */
namespace TordeTra.Shared;

public enum ClientCommand
{
    connect,
    connectMfa,
    connectSlots,
    reconnect,
    reconnectMfa,
    disconnect,
    authorization,
    loginDetails,
    loginCompleted,
    getAccessToken,
    issueAccessToken,
    deviceLoginToken,
    logOut,
    manualCheckUpdate,
    installUpdate,
    clientConnected,
    handshake
}
