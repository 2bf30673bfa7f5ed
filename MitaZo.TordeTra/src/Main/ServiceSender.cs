/*
 * Gives the service side one object for its pipe work by passing every call straight through to a
 * single Sender. The Sender is built in the constructor from fixed role and pipe-name strings, so
 * every ServiceSender uses the same pipe names. This class keeps no state of its own and adds no
 * checks.
 */
using TordeTra.Shared;

namespace MitaZo.TordeTra.Main
{
    public class ServiceSender
    {
        /// <summary>
        /// The Sender that every method forwards to; it is assigned only in the constructor.
        /// </summary>
        private Sender _sender;
        public ServiceSender(Logger logger, PipeStorage pipeStorage, CmdClient cmdClient)
        {
            // The command client comes before the pipe storage here, in a different order than
            // this constructor's parameters.
            _sender = new Sender(logger,cmdClient, pipeStorage, "Service", "MitaZoPipe", "MireZaPipe");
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
        /// Passes the message on to Sender.SendMessageToClient.
        /// </summary>
        public void SendRespondToService(string message)
        {
            _sender.SendMessageToClient(message);
        }

        /// <summary>
        /// Create listenable server if not already created.
        /// </summary>
        public bool CreateListenableServer()
        {
            return _sender.CreateListenableServer();
        }

        /// <summary>
        /// Create writable client if not already connected to the server.
        /// </summary>
        public bool CreateWritableClient()
        {
            return _sender.CreateWritableClient();
        }


        /// <summary>
        /// Read from the server (asynchronous - does not block thread pool)
        /// </summary>
        public async Task<string[]> ListenableServerRead(CancellationToken stoppingToken)
        {
            // Hands the token on to the Sender for cancelling the read, and returns the Sender's
            // string array as it is.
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

        public bool IsWritableClientConnected()
        {
            return _sender.IsWritableClientConnected();
        }

        public void ClearReadBuffer()
        {
            _sender.ClearReadBuffer();
        }
    }
}
