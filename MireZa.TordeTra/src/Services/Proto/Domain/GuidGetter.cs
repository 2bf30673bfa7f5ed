/*
 * Single-method source of a GUID string, like IProtoStorage.GetGuid.
 */
namespace MireZa.TordeTra.Services.Proto.Domain;

public interface GuidGetter
{
    string GetGuid();
}
