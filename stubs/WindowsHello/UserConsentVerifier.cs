// Stand-in for Windows Hello (Windows.Security.Credentials.UI), for runs and tests on this machine
// only: there is no Windows Hello device here, so the answer comes from one setting, the environment
// variable TORDETRA_HELLO: "verified" (the user is verified), "canceled" (the user cancels the
// prompt), anything else or unset: Windows Hello is not available.
namespace Windows.Security.Credentials.UI;

public enum UserConsentVerifierAvailability
{
    Available,
    DeviceNotPresent
}

public enum UserConsentVerificationResult
{
    Verified,
    Canceled
}

public static class UserConsentVerifier
{
    private static string Setting => Environment.GetEnvironmentVariable("TORDETRA_HELLO")?.ToLowerInvariant();

    public static Task<UserConsentVerifierAvailability> CheckAvailabilityAsync() =>
        Task.FromResult(Setting is "verified" or "canceled"
            ? UserConsentVerifierAvailability.Available
            : UserConsentVerifierAvailability.DeviceNotPresent);

    public static Task<UserConsentVerificationResult> RequestVerificationAsync(string message) =>
        Task.FromResult(Setting == "verified"
            ? UserConsentVerificationResult.Verified
            : UserConsentVerificationResult.Canceled);
}
