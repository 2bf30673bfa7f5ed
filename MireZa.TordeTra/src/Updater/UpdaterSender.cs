/*
 * Gives the updater one pipe endpoint by wrapping a single Sender created with the "Updater" role
 * name. Every public method forwards unchanged to that one instance, so listening, reading,
 * writing and shutdown all act on the same shared Sender state.
 */
using TordeTra.Shared;

namespace MireZa.TordeTra.Updater
{
    /// <summary>
    /// The updater's end of the pipes, mirroring MitaZo's ServiceSender: this service listens on
    /// "MireZaPipe" and writes to "MitaZoPipe".
    /// </summary>
    public class UpdaterSender
    {
        private Sender _sender;

        public UpdaterSender(Logger logger, PipeStorage pipeStorage, CmdClient cmdClient)
        {
            // The two pipe names follow the role name by position, so their order decides which
            // pipe is listened on and which is written to.
            _sender = new Sender(logger, cmdClient, pipeStorage, "Updater", "MireZaPipe", "MitaZoPipe");
        }

        public bool CreateListenableServer()
        {
            return _sender.CreateListenableServer();
        }

        public void WaitForConnection()
        {
            _sender.WaitForConnection();
        }

        public bool IsListenableServerConnected()
        {
            return _sender.IsListenableServerConnected();
        }

        public void DisconnectListenableServer()
        {
            _sender.DisconnectListenableServer();
        }

        /// <summary>
        /// Writes to the updater's pipe, connecting first if needed.
        /// </summary>
        public void SendRespondToUpdater(string message)
        {
            _sender.SendMessageToClient(message);
        }

        public async Task<string[]> ListenableServerRead(CancellationToken stoppingToken)
        {
            // The caller's token is handed straight to the Sender's read; this class offers no
            // other way to cancel that read.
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
}
