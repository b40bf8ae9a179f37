using System.ComponentModel.Composition.Hosting;
using System.Linq;
using Galmeria.Phoenix.BusinessLogic.EventBroker;
using Galmeria.Phoenix.BusinessLogic.SessionStorage;
using Xunit;

namespace Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager.Tests
{
    /// <summary>
    /// The jobs, through the container as the example composes it.
    /// </summary>
    public class RealEarMeasurementManagerTests
    {
        private readonly CompositionContainer container = new CompositionContainer(Demo.CreateCatalog());
        private readonly IRealEarMeasurementManager manager;
        private readonly ISessionStorage storage;
        private readonly FittingEngineEventBroker eventBroker;

        public RealEarMeasurementManagerTests()
        {
            Demo.AddSession(this.container, "Session1", "A");
            this.manager = this.container.GetExportedValue<IRealEarMeasurementManager>("Implementation");
            this.storage = this.container.GetExportedValue<ISessionStorage>();
            this.eventBroker = (FittingEngineEventBroker)this.container.GetExportedValue<IFittingEngineEventBroker>();
        }

        [Fact]
        public void DeactivatePutsBackWhatActivateChanged()
        {
            var before = this.Values("Session1");

            this.manager.Activate("Session1");
            Assert.Equal("Off", this.Value("Session1", StrictSide.Left, null, "FeedbackManager"));
            Assert.Equal("Off", this.Value("Session1", StrictSide.Right, null, "FeedbackManager"));

            this.manager.Deactivate("Session1");
            Assert.Equal(before, this.Values("Session1"));
            Assert.Equal("RemDeactivated Session1 True", this.eventBroker.Notifications.Last());
        }

        [Fact]
        public void AllSetsTheFirstSupportedDefaultInEveryUserProgram()
        {
            this.manager.SetDefaultRemSettings("Session1", ProgramSlot.All, RealEarMeasurementDefaultSetting.Noise);

            Assert.All(this.storage.GetSessionForRead("Session1").HISystemConfiguration.Trimmers.Where(t => t.Locator.Unit == "NoiseReduction"), t => Assert.Equal("Strong", t.Value));
        }

        [Fact]
        public void RestoreLooksAtEveryConnectedSidePastOneThatIsNotConnected()
        {
            Demo.AddSession(this.container, "Session2", "B");
            this.container.GetExportedValue<IMediumConnectionStorage>().TryFindMediumConnectionForWrite("Session2", out var transaction);
            transaction.Session.ConnectionState.Left.ConnectionStatus = InstrumentConnectionStatus.NotConnected;
            transaction.Commit();

            this.manager.RestoreSessionData("Session1", "Session2");

            this.container.GetExportedValue<IMediumConnectionStorage>().TryFindMediumConnectionForRead("Session2", out var connection);
            Assert.Equal(InstrumentConnectionStatus.NotConnected, connection.ConnectionState.Right.ConnectionStatus);
        }

        private string Value(string sessionId, StrictSide side, ProgramSlot? program, string unit)
        {
            return this.storage.GetSessionForRead(sessionId).HISystemConfiguration.Trimmers
                .Single(t => t.Locator.Side == side && t.Locator.ProgramSlot == program && t.Locator.Unit == unit).Value;
        }

        private string[] Values(string sessionId)
        {
            return this.storage.GetSessionForRead(sessionId).HISystemConfiguration.Trimmers.Select(t => t.Locator + "=" + t.Value).ToArray();
        }
    }
}
