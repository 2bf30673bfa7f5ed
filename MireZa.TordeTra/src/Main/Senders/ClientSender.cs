/*
 * Implements IClientSender as a thin wrapper that forwards every call to one Sender instance,
 * which creates, reads, writes and stops the pipe connections. Reads from the listening side come
 * back asynchronously as a string array and honor the given cancellation token.
 */
using TordeTra.Shared;
using System.Threading;

namespace MireZa.TordeTra.Main.Senders;

public class ClientSender : IClientSender
{
    private readonly Sender _sender;

    public ClientSender(Logger logger, PipeStorage pipeStorage, CmdClient cmdClient)
    {
        // Sender receives the label "Client" and two fixed pipe names; these must agree with
        // whatever opens the other ends of those pipes.
        _sender = new Sender(logger, cmdClient, pipeStorage, "Client", "TordeTraPipe", "TordeTraAppPipe");
    }

    public bool IsWritableClientConnected()
    {
        return _sender.IsWritableClientConnected();
    }

    public void WaitForConnection()
    {
        _sender.WaitForConnection();
    }

    public bool IsListenableServerConnected()
    {
        return _sender.IsListenableServerConnected();
    }

    public string GetImpersonationUserName()
    {
        return _sender.GetImpersonationUserName();
    }

    public void DisconnectListenableServer()
    {
        _sender.DisconnectListenableServer();
    }

    /// <summary>
    /// Fulfils the interface method by sending through Sender.SendMessageToClient.
    /// </summary>
    public void SendRespondToApp(string message)
    {
        _sender.SendMessageToClient(message);
    }

    public bool CreateListenableServer()
    {
        return _sender.CreateListenableServer();
    }

    public bool CreateWritableClient()
    {
        return _sender.CreateWritableClient();
    }

    public void SetClientName(string clientName)
    {
        _sender.SetClientName(clientName);
    }

    public async Task<string[]> ListenableServerRead(CancellationToken stoppingToken)
    {
        return await _sender.ListeningToServer(stoppingToken);
    }

    public void StopListenableServer()
    {
        _sender.StopListenableServer();
    }

    public void StopWritableClient()
    {
        _sender.StopWritableClient();
    }

    public void ClearReadBuffer()
    {
        _sender.ClearReadBuffer();
    }
}
