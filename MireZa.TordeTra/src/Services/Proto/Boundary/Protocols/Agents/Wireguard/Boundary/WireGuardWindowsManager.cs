/*
 * Runs a WireGuard tunnel on Windows as a service through the injected service controller, and
 * works on the adapter through wireguard.dll and on the route table through iphlpapi.dll.
 * StartTunnel creates and starts the service with retries, and moves a log forwarder into a field
 * only once the service runs; CleanupExistingTunnel and StopTunnel stop and delete the service and
 * that forwarder. StartTunnel or CleanupExistingTunnel sets _serviceName and StopTunnel reads it,
 * so StopTunnel must come after one of them. GetStatistics and UpdateAllowedIps each open the
 * adapter by name, use it and close it before returning.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Logger = TordeTra.Shared.Logger;

namespace MireZa.TordeTra.Services.Proto.Boundary.Protocols.Agents.Wireguard.Boundary;

public class WireGuardWindowsManager : IWireGuardManager, IWireguardStatistic
{
    private Logger _logger;
    /// <summary>
    /// The adapter that GetStatistics and UpdateAllowedIps open has the same text as _tunnelName,
    /// which names the service instead.
    /// </summary>
    private string _adapterName = "TordeTra";
    private string _tunnelName = "TordeTra";
    private const string WireGuardDll = "wireguard.dll";
    /// <summary>
    /// Byte sizes of the three record kinds BuildConfigBlob lays end to end, so a blob is 80 + 136
    /// + 24 bytes per allowed IP.
    /// </summary>
    private const int WIREGUARD_INTERFACE_SIZE = 80;
    private const int WIREGUARD_PEER_SIZE = 136;
    private const int WIREGUARD_ALLOWED_IP_SIZE = 24;
    private const uint WIREGUARD_PEER_HAS_PUBLIC_KEY = 1;
    private const uint WIREGUARD_PEER_REPLACE_ALLOWED_IPS = 32;
    private const uint MIB_IPPROTO_NETMGMT = 3;

    /// <summary>
    /// Combined with _tunnelName this gives the service name "WireGuardTunnel$TordeTra", used to
    /// create, start, stop and delete.
    /// </summary>
    private const string ServiceNamePrefix = "WireGuardTunnel$";

    /// <summary>
    /// StartTunnel tries to create and start the service up to 3 times, waiting 1500 ms between
    /// tries but not after the last, so a full failure spends 3 seconds waiting besides the service
    /// calls.
    /// </summary>
    private const int StartAttempts = 3;
    private static readonly TimeSpan StartRetryDelay = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Empty until StartTunnel or CleanupExistingTunnel sets it.
    /// </summary>
    private string _serviceName;

    private WireGuardServiceController _serviceController;
    /// <summary>
    /// Forwarder of the running service; it is swapped out with Interlocked.Exchange so that each
    /// instance is taken, and stopped, by one caller.
    /// </summary>
    private WireGuardLogForwarder? _logForwarder;

    public WireGuardWindowsManager(Logger logger, WireGuardServiceController serviceController)
    {
        _logger = logger;
        _serviceName = "";
        _serviceController = serviceController;
    }

    [DllImport(WireGuardDll, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    private static extern IntPtr WireGuardOpenAdapter([MarshalAs(UnmanagedType.LPWStr)] string name);

    [DllImport(WireGuardDll, CallingConvention = CallingConvention.StdCall)]
    private static extern void WireGuardCloseAdapter(IntPtr adapter);

    [DllImport(WireGuardDll, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    private static extern bool WireGuardGetConfiguration(IntPtr adapter, byte[] iface, ref uint bytes);

    /// <summary>
    /// SetLastError = true is what lets Marshal.GetLastWin32Error in UpdateAllowedIps report this
    /// call's error.
    /// </summary>
    [DllImport(WireGuardDll, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    private static extern bool WireGuardSetConfiguration(IntPtr adapter, byte[] iface, uint bytes);

    [DllImport(WireGuardDll, CallingConvention = CallingConvention.StdCall)]
    private static extern void WireGuardGetAdapterLUID(IntPtr adapter, out ulong luid);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetIpForwardTable2(ushort Family, out IntPtr Table);

    [DllImport("iphlpapi.dll")]
    private static extern void FreeMibTable(IntPtr Table);

    [DllImport("iphlpapi.dll")]
    private static extern uint CreateIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row);

    [DllImport("iphlpapi.dll")]
    private static extern uint DeleteIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row);

    [DllImport("iphlpapi.dll")]
    private static extern void InitializeIpForwardEntry(out MIB_IPFORWARD_ROW2 row);

    /// <summary>
    /// Runs before the type is first used, so the first wireguard.dll call loads the library from
    /// BaseDirectory\wireguard\amd64. Returning IntPtr.Zero, for any other library or when that
    /// file fails to load, leaves the runtime to its default search.
    /// </summary>
    static WireGuardWindowsManager()
    {
        NativeLibrary.SetDllImportResolver(typeof(WireGuardWindowsManager).Assembly, (name, assembly, searchPath) =>
        {
            if (name != WireGuardDll)
                return IntPtr.Zero;

            var fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wireguard", "amd64", WireGuardDll);

            return NativeLibrary.TryLoad(fullPath, out var handle) ? handle : IntPtr.Zero;
        });
    }

    /// <summary>
    /// Returns null when the adapter cannot be opened or its configuration cannot be read, (0, 0)
    /// when no peer is configured, and otherwise the first peer's counters as (received, sent).
    /// </summary>
    public (ulong BytesReceived, ulong BytesSent)? GetStatistics() 
    {
        var adapter = WireGuardOpenAdapter(_adapterName);
        if (adapter == IntPtr.Zero)
        {
            _logger.Info("Failed to open adapter for stats");
            return null;
        }
        try
        {
            // The first call with a null buffer only reports the needed byte count in size; the
            // second fills a buffer of that length.
            uint size = 0;
            WireGuardGetConfiguration(adapter, null, ref size);  // Get size
            if (size == 0) return null;

            byte[] buffer = new byte[size];
            if (!WireGuardGetConfiguration(adapter, buffer, ref size))
            {
                return null;
            }

            uint peerCount = BitConverter.ToUInt32(buffer, 72);  // offset 72 = PeersCount in struct
            if (peerCount == 0)
            {
                return (0, 0);
            }

            // Read at fixed offsets 184 and 192, which are 104 and 112 bytes into the peer record
            // after the 80-byte interface header; the second value is returned first, as
            // BytesReceived.
            ulong txBytes = BitConverter.ToUInt64(buffer, 184);
            ulong rxBytes = BitConverter.ToUInt64(buffer, 192);

            return (rxBytes, txBytes);
        }
        finally
        {
            WireGuardCloseAdapter(adapter);
        }
    }

    /// <summary>
    /// This function makes sure that when a service left open (lingering) gets cleaned up.
    /// </summary>
    public async Task  CleanupExistingTunnel()
    {
        // Builds the same name StartTunnel uses, so cleanup works before any StartTunnel call.
        // StartTunnel also calls this after each failed attempt.
        _serviceName = $"{ServiceNamePrefix}{_tunnelName}";
        
        _logger.Info($"Cleaning up existing tunnel service: {_serviceName}");
        
        await _serviceController.StopService(_serviceName);
        await StopLogForwarder();
        await _serviceController.DeleteService(_serviceName);
    }

    private async Task StopLogForwarder()
    {
        // Only the forwarder stored in the field is stopped. StartTunnel keeps its new forwarder
        // in a local until handover, so the cleanup it runs between attempts leaves that forwarder
        // running.
        var forwarder = Interlocked.Exchange(ref _logForwarder, null);
        if (forwarder != null)
            await forwarder.StopAsync();
    }

    /// <summary>
    /// Starts a new WireGuard tunnel service with the specified configuration
    /// </summary>
    public async Task<bool> StartTunnel(string configPath, CancellationToken cancellationToken)
    {
        _serviceName = ServiceNamePrefix + _tunnelName;
        _logger.Info($"Service name: {_serviceName}");

        await StopLogForwarder();

        // Started before the service so that it covers the whole start-up, retries included.
        var forwarder = new WireGuardLogForwarder(_logger, configPath);
        forwarder.Start();

        // handedOver records that the field now owns the forwarder; loopCompleted records that
        // every attempt ran, so the last attempt's cleanup has already happened.
        var handedOver = false;
        var loopCompleted = false;
        try
        {
            for (var attempt = 1; attempt <= StartAttempts; attempt++)
            {
                var created = await _serviceController.CreateService(_serviceName, configPath);
                if (created && await _serviceController.StartService(_serviceName, cancellationToken))
                {
                    // If another forwarder reached the field in the meantime, it is replaced and
                    // stopped here.
                    var previous = Interlocked.Exchange(ref _logForwarder, forwarder);
                    handedOver = true;
                    if (previous != null)
                        await previous.StopAsync();
                    return true;
                }

                _logger.Info($"Failed to {(created ? "start" : "create")} service {_serviceName} (attempt {attempt}/{StartAttempts})");

                await CleanupExistingTunnel();

                if (attempt < StartAttempts)
                    await Task.Delay(StartRetryDelay, cancellationToken);
            }
            loopCompleted = true;
            return false;
        }
        finally
        {
            // Runs on success, on failure and on exceptions such as a cancelled delay. When an
            // exception ended the loop, the service is cleaned up here, and a cleanup error is
            // only logged so that it does not replace the first exception. The unused forwarder is
            // stopped in every case except success.
            if (!handedOver)
            {
                if (!loopCompleted)
                {
                    try { await CleanupExistingTunnel(); }
                    catch (Exception ex) { _logger.Info(ex); }
                }
                await forwarder.StopAsync();
            }
        }
    }

    /// <summary>
    /// Uses the name stored last. The forwarder is stopped even when the service stop fails, and
    /// the service is deleted only after a successful stop.
    /// </summary>
    public async Task<bool> StopTunnel()
    {
        var stopped = await _serviceController.StopService(_serviceName);
        await StopLogForwarder();
        if (!stopped)
        {
            _logger.Info($"Failed to stop service {_serviceName}");
            return false;
        }

        var deleted = await _serviceController.DeleteService(_serviceName);
        if (!deleted)
        {
            _logger.Info($"Failed to delete service {_serviceName}");
            return false;
        }

        return true;
    }

    // Hot-update peer AllowedIPs via WireGuardSetConfiguration
    // Uses REPLACE_ALLOWED_IPS flag — single IPC, no handshake interruption
    // Also adds kernel routing table entries for new AllowedIPs
    public Task<bool> UpdateAllowedIps(string serverPublicKeyBase64, string[] allowedIpsCidrs)
    {
        // Runs synchronously and wraps its result in a completed Task. The configuration is
        // applied first and the routes second, so a failed SetConfiguration leaves the routes
        // untouched. A route failure after that returns false with the new AllowedIPs already in
        // place. Any exception, including one from parsing the key or a CIDR, is logged and turned
        // into false, and the adapter is closed on every path.
        var adapter = WireGuardOpenAdapter(_adapterName);
        if (adapter == IntPtr.Zero)
        {
            _logger.Info("Hot-update failed: could not open adapter");
            return Task.FromResult(false);
        }

        try
        {
            _logger.Debug($"Hot-update applying AllowedIPs: {string.Join(", ", allowedIpsCidrs)}");
            var blob = BuildConfigBlob(serverPublicKeyBase64, allowedIpsCidrs);
            var success = WireGuardSetConfiguration(adapter, blob, (uint)blob.Length);

            if (!success)
            {
                // Read right after the failed call, before another call can overwrite the last
                // error.
                var error = Marshal.GetLastWin32Error();
                _logger.Info($"Hot-update SetConfiguration failed, Win32 error: {error}");
                return Task.FromResult(false);
            }

            // Sync kernel routes with new AllowedIPs
            WireGuardGetAdapterLUID(adapter, out var luid);
            SyncRoutes(luid, allowedIpsCidrs);

            _logger.Info($"Hot-update successful: {allowedIpsCidrs.Length} AllowedIPs applied");
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.Info($"Hot-update exception: {ex.Message}");
            return Task.FromResult(false);
        }
        finally
        {
            WireGuardCloseAdapter(adapter);
        }
    }

    // Build WireguardInterface + WireguardPeer + WireguardAllowedIP in contiguous blob
    private byte[] BuildConfigBlob(string serverPublicKeyBase64, string[] allowedIpsCidrs)
    {
        // Example: two CIDRs give 80 + 136 + 2 * 24 = 264 bytes, and an empty array gives 216
        // bytes with an AllowedIPsCount of 0. Every field not written below, including the
        // interface keys and port, stays zero.
        var totalSize = WIREGUARD_INTERFACE_SIZE + WIREGUARD_PEER_SIZE + allowedIpsCidrs.Length * WIREGUARD_ALLOWED_IP_SIZE;
        var blob = new byte[totalSize];
        var offset = 0;

        // WireguardInterface header: PeersCount=1
        BitConverter.GetBytes((uint)1).CopyTo(blob, 72); // PeersCount at offset 72
        offset = WIREGUARD_INTERFACE_SIZE;

        // WireguardPeer: Flags = PEER_HAS_PUBLIC_KEY | REPLACE_ALLOWED_IPS
        var peerFlags = WIREGUARD_PEER_HAS_PUBLIC_KEY | WIREGUARD_PEER_REPLACE_ALLOWED_IPS;
        BitConverter.GetBytes(peerFlags).CopyTo(blob, offset);

        // PublicKey at offset +8
        var publicKeyBytes = Convert.FromBase64String(serverPublicKeyBase64);
        // The key must decode to at least 32 bytes, or BlockCopy throws; bytes past 32 are
        // ignored, and invalid Base64 throws FormatException.
        Buffer.BlockCopy(publicKeyBytes, 0, blob, offset + 8, 32);

        // AllowedIPsCount at offset +128
        BitConverter.GetBytes((uint)allowedIpsCidrs.Length).CopyTo(blob, offset + 128);

        offset += WIREGUARD_PEER_SIZE;

        // WireguardAllowedIP entries: each 24 bytes
        foreach (var cidr in allowedIpsCidrs)
        {
            var parts = cidr.Trim().Split('/');
            var ip = IPAddress.Parse(parts[0]);
            var prefixLen = byte.Parse(parts[1]);

            // Address: first 16 bytes of the 24-byte entry
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                var ipBytes = ip.GetAddressBytes();
                Buffer.BlockCopy(ipBytes, 0, blob, offset, 4); // IPv4: copy 4 bytes
                BitConverter.GetBytes((ushort)2).CopyTo(blob, offset + 16); // AF_INET
            }
            else
            {
                // Any address that is not IPv4 is written as 16 IPv6 bytes.
                var ipBytes = ip.GetAddressBytes();
                Buffer.BlockCopy(ipBytes, 0, blob, offset, 16); // IPv6: copy 16 bytes
                BitConverter.GetBytes((ushort)23).CopyTo(blob, offset + 16); // AF_INET6
            }

            // CidrEtc at offset +18
            blob[offset + 18] = prefixLen;
            // Padding bytes remain zero (offset+19 to offset+23)

            offset += WIREGUARD_ALLOWED_IP_SIZE;
        }

        return blob;
    }

    // Sync kernel route table: add routes for new AllowedIPs
    private void SyncRoutes(ulong adapterLuid, string[] allowedIpsCidrs)
    {
        // The set drops duplicate CIDRs, so each route is tried once. Routes are only added here;
        // a route on the adapter that is missing from the new list stays.
        var desired = new HashSet<RouteInfo>();
        foreach (var cidr in allowedIpsCidrs)
        {
            var parts = cidr.Trim().Split('/');
            var ip = IPAddress.Parse(parts[0]);
            var prefixLen = byte.Parse(parts[1]);
            desired.Add(new RouteInfo(ip, prefixLen));
        }

        // Get current routes for this adapter
        var existing = GetRoutesForAdapter(adapterLuid);

        // Add routes not in existing
        Exception? failure = null;
        foreach (var route in desired)
        {
            // Matching relies on RouteInfo record equality, which compares the IPAddress values
            // and prefix length. A failed add is logged and does not stop the other routes; the
            // first failure is thrown once all were tried.
            if (!existing.Contains(route))
            {
                try
                {
                    AddRoute(adapterLuid, route);
                    _logger.Debug($"Added route {route.Address}/{route.PrefixLength}");
                }
                catch (Exception ex)
                {
                    _logger.Debug($"Failed to add route {route.Address}/{route.PrefixLength}: {ex.Message}");
                    failure ??= ex;
                }
            }
        }

        if (failure != null)
            throw failure;
    }

    // Get existing routes for a WireGuard adapter by LUID
    private HashSet<RouteInfo> GetRoutesForAdapter(ulong adapterLuid)
    {
        var routes = new HashSet<RouteInfo>();
        // On an error the empty set is returned, and SyncRoutes then tries to add every desired
        // route.
        var result = GetIpForwardTable2(0, out var tablePtr); // AF_UNSPEC
        if (result != 0 || tablePtr == IntPtr.Zero)
            return routes;

        try
        {
            // First DWORD is NumEntries, then MIB_IPFORWARD_ROW2 entries follow
            var numEntries = (uint)Marshal.ReadInt32(tablePtr);
            var rowSize = Marshal.SizeOf<MIB_IPFORWARD_ROW2>();
            // Row i starts at tablePtr + 8 + i * rowSize, where rowSize is 104 from the struct's
            // fixed Size.
            var structOffset = 8; // skip NumEntries(4) + padding(4) for alignment

            for (uint i = 0; i < numEntries; i++)
            {
                var row = Marshal.PtrToStructure<MIB_IPFORWARD_ROW2>(tablePtr + structOffset + (int)(i * rowSize));

                if (row.InterfaceLuid == adapterLuid)
                {
                    // Extract IP address from DestinationPrefix
                    var family = BitConverter.ToUInt16(row.DestinationPrefix.Prefix.Data, 0);
                    IPAddress ip;
                    // The family is read from the first two bytes, little-endian. The IPv4 address
                    // sits at byte 4 and the IPv6 address at byte 8, matching what FromIPAddress
                    // writes.
                    if (family == 2) // AF_INET
                    {
                        var addrBytes = new byte[4];
                        Buffer.BlockCopy(row.DestinationPrefix.Prefix.Data, 4, addrBytes, 0, 4);
                        ip = new IPAddress(addrBytes);
                    }
                    else if (family == 23) // AF_INET6
                    {
                        var addrBytes = new byte[16];
                        Buffer.BlockCopy(row.DestinationPrefix.Prefix.Data, 8, addrBytes, 0, 16);
                        ip = new IPAddress(addrBytes);
                    }
                    else
                    {
                        // Rows of any other family are skipped.
                        continue;
                    }
                    routes.Add(new RouteInfo(ip, row.DestinationPrefix.PrefixLength));
                }
            }
        }
        finally
        {
            // Freed in finally so that the native table is released even when reading a row
            // throws.
            FreeMibTable(tablePtr);
        }

        return routes;
    }

    // Add a route to the WireGuard adapter
    private void AddRoute(ulong adapterLuid, RouteInfo route)
    {
        // InitializeIpForwardEntry fills the defaults first, so fields not set below keep them.
        // The next hop is the all-zero address of the route's family. A non-zero result becomes a
        // Win32Exception, which SyncRoutes collects.
        InitializeIpForwardEntry(out var row);
        row.InterfaceLuid = adapterLuid;
        row.DestinationPrefix = new IP_ADDRESS_PREFIX
        {
            Prefix = SOCKADDR_INET.FromIPAddress(route.Address),
            PrefixLength = route.PrefixLength
        };
        row.NextHop = SOCKADDR_INET.FromIPAddress(
            route.Address.AddressFamily == AddressFamily.InterNetwork
                ? IPAddress.Parse("0.0.0.0")
                : IPAddress.Parse("::"));
        row.Metric = 0;
        row.Protocol = MIB_IPPROTO_NETMGMT;

        var result = CreateIpForwardEntry2(ref row);
        if (result != 0)
        {
            throw new Win32Exception((int)result, $"CreateIpForwardEntry2 for {route.Address}/{route.PrefixLength} returned {result}");
        }
    }

    // Delete a route from the WireGuard adapter
    private void DeleteRoute(ulong adapterLuid, RouteInfo route)
    {
        InitializeIpForwardEntry(out var row);
        row.InterfaceLuid = adapterLuid;
        row.DestinationPrefix = new IP_ADDRESS_PREFIX
        {
            Prefix = SOCKADDR_INET.FromIPAddress(route.Address),
            PrefixLength = route.PrefixLength
        };
        row.NextHop = SOCKADDR_INET.FromIPAddress(
            route.Address.AddressFamily == AddressFamily.InterNetwork
                ? IPAddress.Parse("0.0.0.0")
                : IPAddress.Parse("::"));

        var result = DeleteIpForwardEntry2(ref row);
        if (result != 0)
        {
            _logger.Debug($"DeleteIpForwardEntry2 for {route.Address}/{route.PrefixLength} returned {result}");
        }
    }

    /// <summary>
    /// Size = 104 fixes the managed size, so Marshal.SizeOf and the row stride in
    /// GetRoutesForAdapter match the native rows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 104)]
    private struct MIB_IPFORWARD_ROW2
    {
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public IP_ADDRESS_PREFIX DestinationPrefix;
        public SOCKADDR_INET NextHop;
        public byte SitePrefixLength;
        public uint ValidLifetime;
        public uint PreferredLifetime;
        public uint Metric;
        public uint Protocol;
        public byte Loopback;
        public byte AutoconfigureAddress;
        public byte Publish;
        public byte Immortal;
        public uint Age;
        public uint Origin;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SOCKADDR_INET
    {
        /// <summary>
        /// 28 bytes hold the larger IPv6 sockaddr; with IPv4 the tail stays zero.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)]
        public byte[] Data;

        /// <summary>
        /// The family (2 or 23) goes little-endian into bytes 0–1, the IPv4 address at byte 4 or
        /// the IPv6 address at byte 8, and the port and other fields stay zero. Any address that is
        /// not IPv4 is written as IPv6.
        /// </summary>
        public static SOCKADDR_INET FromIPAddress(IPAddress ip)
        {
            var result = new SOCKADDR_INET { Data = new byte[28] };
            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                result.Data[0] = 2; // AF_INET
                result.Data[1] = 0;
                var addrBytes = ip.GetAddressBytes();
                Buffer.BlockCopy(addrBytes, 0, result.Data, 4, 4);
            }
            else
            {
                result.Data[0] = 23; // AF_INET6
                result.Data[1] = 0;
                var addrBytes = ip.GetAddressBytes();
                Buffer.BlockCopy(addrBytes, 0, result.Data, 8, 16);
            }
            return result;
        }
    }

    private record struct RouteInfo(IPAddress Address, byte PrefixLength);

    // 32 bytes as in the native struct: the 28-byte address, the length byte and padding to the
    // address's 4-byte alignment, so that the fields after it in the row sit at their offsets.
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    private struct IP_ADDRESS_PREFIX
    {
        public SOCKADDR_INET Prefix;
        public byte PrefixLength;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct WireguardInterface
    {
        public uint Flags;
        public ushort ListenPort;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] PrivateKey;  // The local private key
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] PublicKey;   // The local public key
        public uint PeersCount;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct WireguardPeer
    {
        public uint Flags;

        //PeerReserved
        public uint Reserved;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]

        //PeerPublickey[32]
        public byte[] PublicKey;

        //PeerPresharedKey[32]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] PresharedKey;

        //PeerPersistentKeepalive
        public ushort PersistentKeepalive;

        //SOCKADDROfPeerEndpoint[128]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] Endpoint;

        //TxBytes and RxBytes to be used for live latest stats.
        public ulong TxBytes;
        public ulong RxBytes;

        //Last Handshake timestamp
        public ulong LastHandshake;

        //Allwed ip addresses
        public uint AllowedIPsCount;
    }
}
