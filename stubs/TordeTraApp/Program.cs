// Stand-in for the desktop app (TordeTra.exe), for runs and tests on this machine only: it opens
// its reply pipe, sends the handshake, forwards each stdin line to the service pipe and prints each
// line the service sends back. Args: [service pipe] [reply pipe]
using System.IO.Pipes;

var servicePipe = args.Length > 0 ? args[0] : "TordeTraPipe";
var replyPipe = args.Length > 1 ? args[1] : "TordeTraAppPipe";

var reply = new NamedPipeServerStream(replyPipe, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
var reader = Task.Run(async () =>
{
    while (true)
    {
        await reply.WaitForConnectionAsync();
        using var lines = new StreamReader(reply, leaveOpen: true);
        string? line;
        while ((line = await lines.ReadLineAsync()) != null)
            if (line != "ping")
                Console.WriteLine(line);
        reply.Disconnect();
    }
});

using var service = new NamedPipeClientStream(".", servicePipe, PipeDirection.Out);
service.Connect(30000);
using var writer = new StreamWriter(service) { AutoFlush = true, NewLine = "\n" };
writer.WriteLine("handshake;" + replyPipe);
string? input;
while ((input = Console.ReadLine()) != null)
    writer.WriteLine(input);
