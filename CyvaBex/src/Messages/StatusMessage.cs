/*
 * Status datagram payload; Valid rejects only a MessageType that is exactly empty.
 */
namespace CyvaBex.Messages
{
    public class StatusMessage
    {
        public string MessageType;
        public int Port;
        public AppState State;

        public bool Valid()
        {
            return MessageType != string.Empty;
        }
    }
}
