/*
 * Enumerations naming a processor architecture and a driver tool choice, with None as zero.
 */
namespace MireZa.TordeTra.Main;

public enum ArchProc
{
    AMD = 0,
    ARM = 1
}

public enum DriverTool
{
    None = 0,
    TapInstall = 1,
    Devcon = 2
}
