namespace MitaZo.TordeTra;

/// <summary>
/// Production is listed first so it has value zero and is what default(ApplicationEnvironment)
/// yields.
/// </summary>
public enum ApplicationEnvironment
{
	/// <summary>
	/// Gets and installs the production version. This is the default.
	/// </summary>
	Production,
	/// <summary>
	/// Gets and installs the pre-release version.
	/// </summary>
	PreRelease,
	/// <summary>
	/// Gets and installs the staging version. This is mainly for CI/CD purposes and should not be used by end users.
	/// </summary>
	Staging
}
