namespace MitaZo.TordeTra.Update.Domain.Models
{
	/// <summary>
	/// Explicit numeric values keep reported failure codes stable; UnknownError sits at 99, apart
	/// from the others, so new specific reasons can take the numbers in between.
	/// </summary>
	public enum InstallationFailureType
	{
		None = 0, // Used only with InstallationStatus.Success
		MsiExecutionFailure = 1, // msiexec.exe execution or exit codes other than success
		VersionVerificationFailure = 2, // Version verification after upgrade failed
		InstallationCancelled = 3,
		InstallationTimeout = 4,
		ServiceRestartFailure = 5, // Failed to restart TordeTra service
		SystemShutdown = 6,
		CodeSigningVerificationFailure = 7, // msiexec.exe reported, that the MSI is not signed by a trusted party
		UnknownError = 99 // Any other unknown error from <see cref="IMSIExec"/> and <see cref="IProcessRunner.Execute"/>
	}
}
