using System.IO.Pipes;
using System.Text;
using TordeTra.Shared;

namespace TordeTra.Tests.Shared;

public class SenderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sender").FullName;
    private readonly string _in = "t_in_" + Guid.NewGuid().ToString("N")[..8];
    private readonly string _out = "t_out_" + Guid.NewGuid().ToString("N")[..8];
    private readonly Sender _sender;

    public SenderTests()
    {
        var logger = new ServiceLogger("T_", "logs", _dir);
        _sender = new Sender(logger, new CmdClient(logger), new PipeStorage(Path.Combine(_dir, "pipe.json"), logger), "Test", _in, _out);
        Assert.True(_sender.CreateListenableServer());
    }

    public void Dispose()
    {
        _sender.StopListenableServer();
        _sender.StopWritableClient();
    }

    private async Task<NamedPipeClientStream> ConnectPeer()
    {
        var peer = new NamedPipeClientStream(".", _in, PipeDirection.Out);
        var accept = Task.Run(_sender.WaitForConnection);
        await peer.ConnectAsync(5000);
        await accept;
        return peer;
    }

    private static Task Write(Stream s, string text) => s.WriteAsync(Encoding.UTF8.GetBytes(text)).AsTask().ContinueWith(_ => s.Flush());

    [Fact]
    public async Task MessagesSplitAcrossReadsAreJoinedAndDuplicatesCollapseToTheNewest()
    {
        using var peer = await ConnectPeer();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        await Write(peer, "connect;openvpn;g");
        var read = _sender.ListeningToServer(cts.Token);
        await Task.Delay(200);
        Assert.False(read.IsCompleted); // no newline yet: nothing is parsed
        await Write(peer, "w1;true\n");
        Assert.Equal(new[] { "connect", "openvpn", "gw1", "true" }, await read);

        await Write(peer, "getAccessToken\n\ndisconnect\ngetAccessToken;2\n");
        await Task.Delay(200);
        Assert.Equal(new[] { "getAccessToken", "2" }, await _sender.ListeningToServer(cts.Token));
        Assert.Equal(new[] { "disconnect" }, await _sender.ListeningToServer(cts.Token));

        // A two-byte character across the 512-byte reads is decoded whole.
        var name = new string('a', 498) + "é"; // "loginDetails;" and 498 bytes, then é's first byte
        await Write(peer, "loginDetails;" + name + "\n");
        Assert.Equal(new[] { "loginDetails", name }, await _sender.ListeningToServer(cts.Token));

        peer.Dispose();
        Assert.Equal(new[] { "" }, await _sender.ListeningToServer(cts.Token)); // peer closed
    }

    [Fact]
    public async Task SendsNewlineFramedMessagesToThePeersPipe()
    {
        using var server = new NamedPipeServerStream(_out, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var accept = server.WaitForConnectionAsync();
        _sender.SendMessageToClient(ServiceEvent.issuedToken.BuildMessage("tok", "3600"));
        await accept;
        Assert.True(_sender.IsWritableClientConnected());
        using var reader = new StreamReader(server);
        Assert.Equal("issuedToken;tok;3600", await reader.ReadLineAsync());
        Assert.Equal("ping", await reader.ReadLineAsync()); // the liveness probe is a real message
    }
}
