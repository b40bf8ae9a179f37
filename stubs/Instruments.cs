// Stand-in for the host application's instrument facade and connect engine: there are no instruments here, so
// writing a session to them completes at once, and disconnecting a side only marks it NotConnected.
using System.Threading.Tasks;
using Galmeria.Phoenix.Composition;

namespace Galmeria.Phoenix.BusinessLogic.HardwareAbstractionFacade
{
    public interface IFittingManagerFacade
    {
        Task SetDeviceDataAsync(SessionData sessionData, MediumConnectionSession mediumConnectionSession, StrictSide[] sides);
    }

    [Export(typeof(IFittingManagerFacade), IsSingleton = true)]
    internal class FittingManagerFacade : IFittingManagerFacade
    {
        public Task SetDeviceDataAsync(SessionData sessionData, MediumConnectionSession mediumConnectionSession, StrictSide[] sides)
        {
            return Task.CompletedTask;
        }
    }
}

namespace Galmeria.Phoenix.BusinessLogic.DetectConnectEngine
{
    public interface IConnectEngineWrapper
    {
        Task DisconnectInstruments(MediumConnectionSession mediumConnectionSession, StrictSide[] sides, bool notify);
    }

    [Export(typeof(IConnectEngineWrapper), IsSingleton = true)]
    internal class ConnectEngineWrapper : IConnectEngineWrapper
    {
        public Task DisconnectInstruments(MediumConnectionSession mediumConnectionSession, StrictSide[] sides, bool notify)
        {
            foreach (var side in sides)
            {
                mediumConnectionSession.ConnectionState.Value(side).ConnectionStatus = InstrumentConnectionStatus.NotConnected;
            }

            return Task.CompletedTask;
        }
    }
}
