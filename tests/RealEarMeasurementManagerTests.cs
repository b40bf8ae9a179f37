/*
 * Exercises the real-ear measurement manager end to end through a MEF container built from the
 * example catalog, with a family A session named Session1 added to every new composition. Each
 * test drives Activate, SetDefaultRemSettings, Deactivate or RestoreSessionData, then reads the
 * committed session back from storage and checks trimmer values, snapshots, connection states and
 * the notification strings the event broker recorded. Use replaces the whole composition and
 * refreshes every field, so a test that needs a host part swapped calls it again with ComposeWith
 * before touching the manager. The helpers read and write through the same storage and connection
 * stores the manager uses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading.Tasks;
using Galmeria.Phoenix.ApplicationService.LoggingService;
using Galmeria.Phoenix.BusinessLogic.EventBroker;
using Galmeria.Phoenix.BusinessLogic.HardwareAbstractionFacade;
using Galmeria.Phoenix.BusinessLogic.SessionStorage;
using Xunit;

namespace Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager.Tests
{
    /// <summary>
    /// The jobs, through the container as the example composes it.
    /// </summary>
    public class RealEarMeasurementManagerTests
    {
        /// <summary>
        /// Reassigned together by Use; all of them come from one container, so the manager and the
        /// test see the same session data.
        /// </summary>
        private CompositionContainer container;
        private IRealEarMeasurementManager manager;
        private ISessionStorage storage;
        private IMediumConnectionStorage connections;
        /// <summary>
        /// Cast to the concrete broker so tests can read and clear its recorded Notifications list.
        /// </summary>
        private FittingEngineEventBroker eventBroker;

        public RealEarMeasurementManagerTests()
        {
            // xUnit builds a new instance for every test, so each test starts with its own
            // container and a fresh Session1.
            this.Use(new CompositionContainer(Demo.CreateCatalog()));
        }

        [Fact]
        public void ActivateSnapshotsTheTrimmersAndSetsTheConstantOnes()
        {
            var before = this.Values("Session1");

            this.manager.Activate("Session1");

            // A null program slot selects the side-wide trimmer, and Activate is expected to force
            // it Off on both sides.
            Assert.Equal("Off", this.Value("Session1", StrictSide.Left, null, "FeedbackManager"));
            Assert.Equal("Off", this.Value("Session1", StrictSide.Right, null, "FeedbackManager"));
            // Assert.Single requires exactly one snapshot after one Activate, and its trimmers
            // must equal the values captured before any change.
            Assert.Equal(before, Assert.Single(this.Snapshots("Session1")).Trimmers);
            Assert.StartsWith("TrimmerChanged Session1 ", Assert.Single(this.eventBroker.Notifications));
        }

        [Fact]
        public void SetDefaultRemSettingsGivesTheActiveProgramTheFirstSupportedNoiseDefault()
        {
            this.manager.Activate("Session1");
            // Clearing drops the Activate notification, and the first remaining one is skipped in
            // the final assertion, so only the last two notifications are pinned.
            this.eventBroker.Notifications.Clear();

            this.manager.SetDefaultRemSettings("Session1", ProgramSlot.Active, RealEarMeasurementDefaultSetting.Noise);

            // Active resolves to Program1 here, which gets Strong, while Program2 keeps Mild, so
            // only the active program is changed.
            Assert.Equal("Strong", this.Value("Session1", StrictSide.Left, ProgramSlot.Program1, "NoiseReduction"));
            Assert.Equal("Strong", this.Value("Session1", StrictSide.Right, ProgramSlot.Program1, "NoiseReduction"));
            Assert.Equal("Mild", this.Value("Session1", StrictSide.Left, ProgramSlot.Program2, "NoiseReduction"));
            Assert.Equal(new[] { "ResponseChanged Session1 Left:Gain[Program1] Right:Gain[Program1]", "RemSettingsRestored Session1" }, this.eventBroker.Notifications.Skip(1));
        }

        [Fact]
        public void AutoFitTakesTheSnapshotValueOrFallsBackToSpeech()
        {
            this.manager.Activate("Session1");
            this.manager.SetDefaultRemSettings("Session1", ProgramSlot.Active, RealEarMeasurementDefaultSetting.Noise);

            // Per the test name, AutoFit takes values from the snapshot made by Activate or falls
            // back to speech; NoiseReduction goes from Strong back to the snapshot's Mild and
            // Microphone ends as Omni.
            this.manager.SetDefaultRemSettings("Session1", ProgramSlot.Active, RealEarMeasurementDefaultSetting.AutoFit);

            Assert.Equal("Mild", this.Value("Session1", StrictSide.Left, ProgramSlot.Program1, "NoiseReduction"));
            Assert.Equal("Omni", this.Value("Session1", StrictSide.Left, ProgramSlot.Program1, "Microphone"));
        }

        [Fact]
        public void AllSetsTheFirstSupportedDefaultInEveryUserProgram()
        {
            // No Activate is called first, so the All slot works without a snapshot; every
            // NoiseReduction trimmer on any side and in any program must become Strong.
            this.manager.SetDefaultRemSettings("Session1", ProgramSlot.All, RealEarMeasurementDefaultSetting.Noise);

            Assert.All(this.storage.GetSessionForRead("Session1").HISystemConfiguration.Trimmers.Where(t => t.Locator.Unit == "NoiseReduction"), t => Assert.Equal("Strong", t.Value));
        }

        [Fact]
        public void DeactivatePutsBackWhatActivateChanged()
        {
            var before = this.Values("Session1");
            this.manager.Activate("Session1");
            this.manager.SetDefaultRemSettings("Session1", ProgramSlot.Active, RealEarMeasurementDefaultSetting.Noise);
            // Left's adaptation marker is cleared after Activate, and Deactivate is expected to
            // put it back.
            this.Write("Session1", transaction => transaction.Session.InstrumentSelection.Left.CompletedAutomaticAdaptation = null);

            this.manager.Deactivate("Session1");

            // The whole trimmer dictionary must match the pre-activation values, undoing both the
            // constants set by Activate and the Noise default.
            Assert.Equal(before, this.Values("Session1"));
            Assert.NotNull(this.storage.GetSessionForRead("Session1").InstrumentSelection.Left.CompletedAutomaticAdaptation);
            Assert.Empty(this.Snapshots("Session1"));
            // The trailing True is the instrument-update result, since Session1 has a medium
            // connection and the example facade does not fail.
            Assert.Equal("RemDeactivated Session1 True", this.eventBroker.Notifications.Last());
        }

        [Fact]
        public void DeactivateWithoutMediumConnectionReportsNoInstrumentUpdate()
        {
            // Session3 is written straight into session storage instead of through
            // Demo.AddSession, so it has session data but no medium connection.
            this.Write("Session3", transaction => transaction.Session = Demo.CreateSession("Session3", "A"));
            this.manager.Activate("Session3");

            this.manager.Deactivate("Session3");

            Assert.Equal("RemDeactivated Session3 False", this.eventBroker.Notifications.Last());
        }

        [Fact]
        public void DeactivateReportsNoInstrumentUpdateWhenTheFacadeFails()
        {
            // The replacement facade throws, and Deactivate must still finish and report False
            // rather than let the exception reach the test.
            this.Use(ComposeWith<IFittingManagerFacade>(new FailingFittingManagerFacade()));
            this.manager.Activate("Session1");

            this.manager.Deactivate("Session1");

            Assert.Equal("RemDeactivated Session1 False", this.eventBroker.Notifications.Last());
        }

        [Fact]
        public void ActivateTwiceStacksTheSnapshots()
        {
            var before = this.Values("Session1");
            this.manager.Activate("Session1");
            this.manager.SetDefaultRemSettings("Session1", ProgramSlot.Active, RealEarMeasurementDefaultSetting.Noise);
            var latest = this.Values("Session1");
            // The second Activate snapshots the Noise values captured as latest, stacking on top
            // of the first snapshot.
            this.manager.Activate("Session1");

            // One Deactivate removes only the newest snapshot: the values return to latest and the
            // first snapshot stays.
            this.manager.Deactivate("Session1");

            Assert.Equal(latest, this.Values("Session1"));
            Assert.Equal(before, Assert.Single(this.Snapshots("Session1")).Trimmers);
        }

        [Fact]
        public void UnknownSessionIsLoggedAndChangesNothing()
        {
            var logging = new RecordingLogging();
            // The recording logger replaces the example's logger so the exact error lines can be
            // counted.
            this.Use(ComposeWith<ILogging>(logging));
            var before = this.Values("Session1");

            this.manager.Activate("Unknown");
            this.manager.SetDefaultRemSettings("Unknown", ProgramSlot.All, RealEarMeasurementDefaultSetting.Noise);
            this.manager.Deactivate("Unknown");

            // One error line for each of the three calls, matched on the full formatted text.
            Assert.Equal(3, logging.Lines.Count(line => line == "ERROR REM: Session data for sessionId:<Unknown> is null"));
            // None of the calls creates a session for the unknown id.
            Assert.Null(this.storage.GetSessionForRead("Unknown"));
            Assert.Equal(before, this.Values("Session1"));
            Assert.Empty(this.eventBroker.Notifications);
        }

        [Fact]
        public void RestoreSessionDataCopiesTheSourceAndDisconnectsSidesOfAnotherType()
        {
            Demo.AddSession(this.container, "Session2", "B");
            // Session2 is family B, but its left instrument is changed to family A, the same
            // family as Session1.
            this.Write("Session2", transaction => transaction.Session.InstrumentSelection.Left.InstrumentKey = Demo.CreateInstrumentKey("A", "Dual", "Power"));
            this.manager.Activate("Session1");
            this.eventBroker.Notifications.Clear();

            // Session1's trimmers are copied into Session2; the left side matches Session1's
            // family and stays connected, while the right side, still family B, is disconnected.
            this.manager.RestoreSessionData("Session1", "Session2");

            Assert.Equal(this.Values("Session1"), this.Values("Session2"));
            // The copy keeps the target's own SessionId.
            Assert.Equal("Session2", this.storage.GetSessionForRead("Session2").SessionId);
            Assert.Equal(InstrumentConnectionStatus.Connected, this.Connection("Session2").Left.ConnectionStatus);
            Assert.Equal(InstrumentConnectionStatus.NotConnected, this.Connection("Session2").Right.ConnectionStatus);
            // The full notification sequence is pinned, in this order.
            Assert.Equal(new[] { "InstrumentSettingsRequerySuggested Session2", "SessionDataCopied Session1 Session2", "RemSessionRestored Session1 Session2 True" }, this.eventBroker.Notifications);
        }

        [Fact]
        public void RestoreLooksAtEveryConnectedSidePastOneThatIsNotConnected()
        {
            Demo.AddSession(this.container, "Session2", "B");
            this.connections.TryFindMediumConnectionForWrite("Session2", out var transaction);
            // Left is disconnected before the restore; right must still be checked and
            // disconnected, so the check does not stop at the first unconnected side.
            transaction.Session.ConnectionState.Left.ConnectionStatus = InstrumentConnectionStatus.NotConnected;
            transaction.Commit();

            this.manager.RestoreSessionData("Session1", "Session2");

            Assert.Equal(InstrumentConnectionStatus.NotConnected, this.Connection("Session2").Right.ConnectionStatus);
        }

        [Fact]
        public void RestoreSessionDataWithAnEmptyIdOrUnknownSourceChangesNothing()
        {
            Demo.AddSession(this.container, "Session2", "B");

            // Empty source, empty target and unknown source are each rejected without any change
            // or notification.
            this.manager.RestoreSessionData(string.Empty, "Session2");
            this.manager.RestoreSessionData("Session1", string.Empty);
            this.manager.RestoreSessionData("Unknown", "Session2");

            Assert.Null(this.storage.GetSessionForRead(string.Empty));
            // The right instrument key still carries family B, so no copy took place.
            Assert.Equal("HIPC.Family.B", this.storage.GetSessionForRead("Session2").InstrumentSelection.Right.InstrumentKey.Properties[0]);
            Assert.Equal(InstrumentConnectionStatus.Connected, this.Connection("Session2").Right.ConnectionStatus);
            Assert.Empty(this.eventBroker.Notifications);
        }

        [Theory]
        [InlineData("Dual", "Single", true)]
        [InlineData("Single", "Dual", true)]
        [InlineData("Single", "Single", false)]
        [InlineData(null, "Single", false)]
        public void DualMicrophoneIsSupportedWhenEitherSideHasOne(string leftMicrophone, string rightMicrophone, bool expected)
        {
            // A null left side counts as having no dual microphone, so only the right side
            // decides.
            var instruments = new Sideable<InstrumentSelectionData>
            {
                Left = leftMicrophone == null ? null : new InstrumentSelectionData { InstrumentKey = Demo.CreateInstrumentKey("A", leftMicrophone, "Medium") },
                Right = new InstrumentSelectionData { InstrumentKey = Demo.CreateInstrumentKey("A", rightMicrophone, "Medium") }
            };

            Assert.Equal(expected, this.container.GetExportedValue<IVariabilityHelper>().IsDualMicrophoneSupported(instruments));
        }

        /// <summary>
        /// The example's composition with one host part handed in by the test.
        /// </summary>
        private static CompositionContainer ComposeWith<T>(T hostPart)
        {
            // The contract name of T is the default name under which MEF exports T.
            var contractName = AttributedModelServices.GetContractName(typeof(T));
            // Every part with any export under that contract is filtered out whole, including its
            // other exports, so the handed-in part is the only provider of T.
            var container = new CompositionContainer(new FilteredCatalog(Demo.CreateCatalog(), part => part.ExportDefinitions.All(export => export.ContractName != contractName)));
            // The instance is registered under T's contract, filling the gap the filter left.
            container.ComposeExportedValue(hostPart);
            return container;
        }

        private void Use(CompositionContainer composition)
        {
            this.container = composition;
            Demo.AddSession(composition, "Session1", "A");
            // The manager is requested under the contract name Implementation, not the default
            // contract.
            this.manager = composition.GetExportedValue<IRealEarMeasurementManager>("Implementation");
            this.storage = composition.GetExportedValue<ISessionStorage>();
            this.connections = composition.GetExportedValue<IMediumConnectionStorage>();
            this.eventBroker = (FittingEngineEventBroker)composition.GetExportedValue<IFittingEngineEventBroker>();
        }

        private void Write(string sessionId, Action<ISessionDataTransaction> change)
        {
            // Disposal ends the transaction after Commit has stored the change.
            using (var transaction = this.storage.GetSessionForWrite(sessionId))
            {
                change(transaction);
                transaction.Commit();
            }
        }

        private string Value(string sessionId, StrictSide side, ProgramSlot? program, string unit)
        {
            // Single throws unless exactly one trimmer matches, so each side, program and unit
            // combination must be unique; a null program matches only side-wide trimmers.
            return this.storage.GetSessionForRead(sessionId).HISystemConfiguration.Trimmers
                .Single(t => t.Locator.Side == side && t.Locator.ProgramSlot == program && t.Locator.Unit == unit).Value;
        }

        private Dictionary<string, string> Values(string sessionId)
        {
            // Keyed by locator text so Assert.Equal compares two readings entry by entry;
            // ToDictionary throws if two trimmers render the same locator text.
            return this.storage.GetSessionForRead(sessionId).HISystemConfiguration.Trimmers.ToDictionary(t => t.Locator.ToString(), t => t.Value);
        }

        private RealEarMeasurementBinauralData[] Snapshots(string sessionId)
        {
            // Missing temporary data, no binaural values, or data that is not GenericRemData all
            // give an empty array; SingleOrDefault throws if there are several binaural entries.
            var remData = this.storage.GetSessionForRead(sessionId).TemporaryData?.BinauralValues?.SingleOrDefault()?.Data as GenericRemData;
            return remData?.RemBinauralData ?? Array.Empty<RealEarMeasurementBinauralData>();
        }

        private Sideable<InstrumentConnectionState> Connection(string sessionId)
        {
            // The found flag is ignored, so the session must have a medium connection for the next
            // line to read its state.
            this.connections.TryFindMediumConnectionForRead(sessionId, out var connection);
            return connection.ConnectionState;
        }

        /// <summary>
        /// Prefixes each line with its level and formats it as the manager's logger would, so the
        /// test can match whole lines.
        /// </summary>
        private class RecordingLogging : ILogging
        {
            public List<string> Lines { get; } = new List<string>();

            public void Error(string format, params object[] args)
            {
                this.Lines.Add("ERROR " + string.Format(format, args));
            }

            public void Warn(string format, params object[] args)
            {
                this.Lines.Add("WARN " + string.Format(format, args));
            }
        }

        private class FailingFittingManagerFacade : IFittingManagerFacade
        {
            public Task SetDeviceDataAsync(SessionData sessionData, MediumConnectionSession mediumConnectionSession, StrictSide[] sides)
            {
                // Throws synchronously instead of returning a faulted task.
                throw new InvalidOperationException("No instrument answers.");
            }
        }
    }
}
