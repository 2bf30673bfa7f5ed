using System.Runtime.InteropServices;

namespace TordeTra.Shared;

/// <summary>
/// Reads the SMBIOS system UUID through the Windows firmware table API. The result stays null if
/// any step fails.
/// </summary>
public class DeviceIdentifierGetter
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint FirmwareTableProviderSignature, uint FirmwareTableID, IntPtr pFirmwareTableBuffer, uint BufferSize);

    private string? _UUID;
    private readonly Logger _logger;

    public DeviceIdentifierGetter(Logger logger)
    {
        _logger = logger;
        _UUID = null;
    }

    public string? GetUUID()
    {
        try
        {
            DetermineUUID();
        }
        catch (Exception exception)
        {
            // No firmware table API here (kernel32 is Windows only).
            _logger.Info(exception);
        }
        return _UUID;
    }

    private void DetermineUUID()
    {
        const uint RSMB = 0x52534D42; // "RSMB"

        // A call with a null buffer and size 0 returns the size the table needs.
        uint bufferSize = GetSystemFirmwareTable(RSMB, 0x0, IntPtr.Zero, 0);
        if (bufferSize == 0)
        {
            _logger.Info($"Failed to get SMBIOS table size. Error: {Marshal.GetLastWin32Error()}");
            return;
        }

        nint buffer = Marshal.AllocHGlobal((int)bufferSize);
        try
        {
            if (GetSystemFirmwareTable(RSMB, 0x0, buffer, bufferSize) == 0)
            {
                _logger.Info($"Failed to retrieve SMBIOS table. Error: {Marshal.GetLastWin32Error()}");
                return;
            }

            byte[] smbiosData = new byte[bufferSize];
            Marshal.Copy(buffer, smbiosData, 0, (int)bufferSize);

            // Walks the SMBIOS structures, which start after the 8-byte RawSMBIOSData header
            // (calling method, version, length). Each one is a formatted area of "length" bytes
            // followed by strings that end in a double zero byte. The loop's own i += 2 then steps
            // over that terminator.
            for (int i = 8; i < smbiosData.Length; i += 2)
            {
                byte type = smbiosData[i];
                byte length = smbiosData[i + 1];

                if (type == 1) // Type 1: System Information
                {
                    byte[] uuidBytes = new byte[16];
                    // The UUID sits 8 bytes into the type 1 structure.
                    Array.Copy(smbiosData, i + 8, uuidBytes, 0, 16);
                    string formattedUuid = FormatUUID(uuidBytes);
                    _logger.Info($"Extracted UUID: {formattedUuid.Substring(0, 8)}-...");
                    _UUID = formattedUuid;
                    return;
                }

                i += length;
                while (i < smbiosData.Length && (smbiosData[i] != 0 || smbiosData[i + 1] != 0))
                {
                    i++;
                }
            }

            _logger.Info("Type 1 structure not found.");
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// The first three UUID fields are stored little-endian, so their bytes are reversed. For
    /// example, bytes 33 22 11 00 give "00112233". The last 8 bytes keep their order.
    /// </summary>
    private string FormatUUID(byte[] uuidBytes)
    {
        return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}-{4:X2}{5:X2}-{6:X2}{7:X2}-{8:X2}{9:X2}-{10:X2}{11:X2}{12:X2}{13:X2}{14:X2}{15:X2}",
            uuidBytes[3], uuidBytes[2], uuidBytes[1], uuidBytes[0],
            uuidBytes[5], uuidBytes[4],
            uuidBytes[7], uuidBytes[6],
            uuidBytes[8], uuidBytes[9],
            uuidBytes[10], uuidBytes[11], uuidBytes[12], uuidBytes[13], uuidBytes[14], uuidBytes[15]
        );
    }
}
