/*
 * Deployment environments. APIBase falls back to a fixed version only for PreRelease and Staging.
 */
namespace TordeTra.Shared.Models;

public enum ApplicationEnvironment
{
    Production,
    PreRelease,
    Staging
}
