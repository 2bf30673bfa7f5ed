/*
 * Names three deployment environments: production, pre-release and staging.
 */
namespace MireZa.TordeTra;

public enum ApplicationEnvironment
{
    Production,
    PreRelease,
    Staging,
}
