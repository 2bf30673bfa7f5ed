/*
 * Names of events from the service, covering connection status, slots, tokens, logout, forced
 * actions, data refresh and updates. Some members carry EnumMember values with hyphenated names,
 * e.g. forcedLogout as forced-logout, which serializers that honour EnumMember write instead of
 * the member name.
 */
using System.Runtime.Serialization;

namespace TordeTra.Shared;

public enum ServiceEvent
{
    connectionStatusUpdate,
    connectionStatusVerification,
    checkConnectionCreator,
    slotsRequired,
    noSlotAvailable,
    autoLoginToken,
    issuedToken,
    deviceLoginToken,
    logout,
    [EnumMember(Value = "forced-logout")]
    forcedLogout,
    [EnumMember(Value = "forced-reset-pin-bio")]
    forcedResetPinBio,
    [EnumMember(Value = "forced-disconnect")]
    forcedDisconnect,
    [EnumMember(Value = "forced-reconnecting")]
    forcedReconnecting,
    [EnumMember(Value = "posture-check-disconnect")]
    postureCheckDisconnect,
    refreshData,
    updateReady,
    updateFound,
    checkingUpdate,
    noUpdate,
    installUpdate,
    updateError,
    [EnumMember(Value = "close-app")]
    closeApp
}
