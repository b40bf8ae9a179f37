// Stand-in for the host application's model of the connection between a session and its instruments.
namespace Galmeria.Phoenix.BusinessLogic
{
    public enum InstrumentConnectionStatus
    {
        NotConnected,
        Connected
    }

    public class InstrumentConnectionState
    {
        public InstrumentConnectionStatus ConnectionStatus { get; set; }
        public string CommunicationPort { get; set; }
    }

    public class MediumConnectionSession
    {
        public string SessionId { get; set; }
        public string MediumConnectionId { get; set; }
        public Sideable<InstrumentConnectionState> ConnectionState { get; set; }
    }
}
