using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using static TordeTra.Tests.MireZa.OpenVpnLab;

namespace TordeTra.Tests.MireZa;

/// <summary>
/// VPN through IKEv2 (M11) with MireZa as a process, the app's commands over its pipes, the rasdial
/// stand-in (stubs/WindowsRas) on the service's PATH and the OpenVPN lab's gateways to dial.
/// </summary>
[Collection("Pipes")]
public class IKEv2Tests(OpenVpnLab lab) : IClassFixture<OpenVpnLab>
{
    /// <summary>The agent's phonebook in the service's data folder (CommonApplicationData on Linux is /usr/share).</summary>
    private const string PhoneBook = "/usr/share\\TordeTra\\Service\\rasphone.pbk";

    private async Task<MireZaRun> SignedIn()
    {
        var run = new MireZaRun(lab.Api, env: new()
        {
            ["PATH"] = Path.Combine(Built.Root, "stubs", "WindowsRas") + ":" + Environment.GetEnvironmentVariable("PATH"),
            ["GW_STATE"] = lab.State
        });
        await run.SignIn(lab.Api);
        return run;
    }

    private static Task<string[]> State(MireZaRun run, string state, string gateway) =>
        run.App.Until($"connectionStatusUpdate;ikev2;{state};{gateway}", 60000);

    /// <summary>The IPv4 address on the stand-in's interface, or null when there is none.</summary>
    private static string? Interface() =>
        NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == "TordeTra-ikev2-")?.GetIPProperties()
            .UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();

    [Fact]
    public async Task ConnectDialsThePhonebookEntryAndDisconnectHangsUp()
    {
        await using var run = await SignedIn();
        run.Send("connect", "ikev2", Gw1, "false");
        await State(run, "connecting", Gw1);
        await State(run, "connected", Gw1);
        Assert.StartsWith("10.208.1.", Interface());
        Assert.Matches(new Regex(@"^\r\n\[TordeTra-ikev2-[A-Z0-9]{5}\]\r\nGuid=[0-9a-f-]{36}\r\nMEDIA=rastapi\r\n" +
            @"IpPrioritizeRemote=1\r\nDevice=WAN Miniport \(IKEv2\)\r\nPort=VPN2-0\r\nDEVICE=vpn\r\n" +
            @"PhoneNumber=172\.30\.1\.2\r\n\n$"), File.ReadAllText(PhoneBook));

        run.Send("disconnect");
        await run.App.Until("connectionStatusUpdate;;disconnected;");
        await Eventually(() => Interface() == null);
    }

    [Fact]
    public async Task AGatewayThatDoesNotAnswerEndsInError()
    {
        await using var run = await SignedIn();
        run.Send("connect", "ikev2", GwSilent, "false");
        await State(run, "connecting", GwSilent);
        await State(run, "error", GwSilent);
        Assert.Contains("Remote Access error 800", run.Log());
        Assert.Null(Interface());
    }
}
