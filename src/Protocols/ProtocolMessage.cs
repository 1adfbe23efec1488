/*
 * Empty message type with only a parameterless constructor.
 */
namespace Braritro.Shared.Protocols
{
    public class ProtocolMessage
    {
        public ProtocolMessage()
        {
        }
    }
}
