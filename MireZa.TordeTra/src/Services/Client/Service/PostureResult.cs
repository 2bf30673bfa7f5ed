/*
 * Three outcomes of a posture operation: success, failure or logout.
 */
namespace MireZa.TordeTra.Services.Client.Service
{
    public enum PostureResult
    {
        Success,
        Failed,
        Logout
    }
}
