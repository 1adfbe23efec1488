/*
 * Callbacks for a WebSocket client's connection, disconnection, timer ticks and text messages.
 */
namespace Braritro.Shared;

public interface IWebSocketClientEventsReceiver
{
  void Connected();
  void Timer();
  void MessageReceived(string message);
  void Disconnected();
}
