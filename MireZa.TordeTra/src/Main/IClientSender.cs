/*
 * Declares the single operation that sends a text message back to the app.
 */
namespace MireZa.TordeTra.Main;

public interface IClientSender
{
    void SendRespondToApp(string message);
}
