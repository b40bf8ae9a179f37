/*
 * Runs a session's real-ear-measurement mode by loading REM trimmer lists from component
 * configuration and coordinating snapshot, feature and device helpers. Activate snapshots every
 * configured trimmer into temporary session data and then applies the constant features.
 * Deactivate loads that snapshot back, deletes it, and pushes the session data to the connected
 * instruments. SetDefaultRemSettings applies the configurable features for one program slot.
 * RestoreSessionData replaces a destination session with a copy of a source session, after first
 * disconnecting any side whose instrument type differs. Writes go through storage transactions,
 * and each public operation that reaches its end raises events on the broker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Galmeria.Phoenix.ApplicationService.LoggingService;
using Galmeria.Phoenix.BusinessLogic.DetectConnectEngine;
using Galmeria.Phoenix.BusinessLogic.EventBroker;
using Galmeria.Phoenix.BusinessLogic.HardwareAbstractionFacade;
using Galmeria.Phoenix.BusinessLogic.SessionStorage;
using Galmeria.Phoenix.BusinessLogic.TrimmerEngine;
using Galmeria.Phoenix.Configuration.ComponentConfiguration;
using Galmeria.Phoenix.Composition;

namespace Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager
{
    /// <summary>
    /// Exported as a singleton, so one instance and its injected collaborators serve every session;
    /// the class keeps no per-session fields.
    /// </summary>
    [Export("Implementation", typeof(IRealEarMeasurementManager), IsSingleton = true)]
    internal class RealEarMeasurementManager : IRealEarMeasurementManager
    {
        private readonly ISessionStorage sessionStorage;
        private readonly IMediumConnectionStorage mediumConnectionStorage;
        private readonly IFittingManagerFacade fittingManagerFacade;
        /// <summary>
        /// Lazy, so the connect engine is resolved only when RestoreSessionData finds sides to
        /// disconnect.
        /// </summary>
        private readonly Lazy<IConnectEngineWrapper> connectionEngine;
        private readonly IFittingEngineEventBroker eventBroker;
        private readonly ISnapshotHelper snapshotHelper;
        private readonly IRemFeatureHelper remFeatureHelper;
        private readonly IQueryComponentConfiguration componentConfiguration;
        private readonly ILogging logging;

        #region Constructors

        [ImportingConstructor]
        public RealEarMeasurementManager(ISessionStorage sessionStorage, IMediumConnectionStorage mediumConnectionStorage, IFittingManagerFacade fittingManagerFacade, Lazy<IConnectEngineWrapper> connectEngine, IFittingEngineEventBroker eventBroker, ISnapshotHelper snapshotHelper, IRemFeatureHelper remFeatureHelper, IQueryComponentConfiguration componentConfiguration, ILogging logging)
        {
            this.sessionStorage = sessionStorage;
            this.componentConfiguration = componentConfiguration;
            this.logging = logging;
            this.mediumConnectionStorage = mediumConnectionStorage;
            this.fittingManagerFacade = fittingManagerFacade;
            this.remFeatureHelper = remFeatureHelper;
            this.connectionEngine = connectEngine;
            this.eventBroker = eventBroker;
            this.snapshotHelper = snapshotHelper;
        }

        #endregion Constructors

        #region Public methods

        /// <summary>
        /// Does nothing but log when the session cannot be opened for write. The snapshot is taken
        /// before the constant features are written, so it holds the values from before activation
        /// that Deactivate later loads back.
        /// </summary>
        public void Activate(string sessionId)
        {
            if (TryGetSessionForWrite(sessionId, out ISessionDataTransaction transaction))
            {
                using (transaction)
                {
                    ConstantRemTrimmer[] constantRemTrimmers = GetConstantTrimmers();
                    ConfigurableRemTrimmer[] configurableRemTrimmers = GetConfigurableTrimmers();
                    // Merges both lists under the base type and removes duplicates by the trimmer
                    // types' own equality, so each trimmer is snapshotted once.
                    RemTrimmer[] allRemTrimmers = constantRemTrimmers.Concat<RemTrimmer>(configurableRemTrimmers).Distinct().ToArray();
                    snapshotHelper.SaveSnaphotOfRemTrimmersInTemporarySessionData(transaction.Session, allRemTrimmers);
                    this.remFeatureHelper.SetConstantFeatures(transaction.Session, constantRemTrimmers);

                    CommitSession(transaction);
                }
            }
        }

        /// <summary>
        /// Loads the pre-activation trimmer values and removes the snapshot in one transaction,
        /// then pushes the session to the instruments. RemDeactivated reports whether that push
        /// kept every connected side connected.
        /// </summary>
        public void Deactivate(string sessionId)
        {
            if (!TryGetSessionForWrite(sessionId, out ISessionDataTransaction transaction))
            {
                return;
            }

            bool instrumentsUpdated;
            using (transaction)
            {
                snapshotHelper.LoadSnaphotOfRemTrimmersFromTemporarySessionData(transaction.Session);
                snapshotHelper.DeleteSnapshotOfRemTrimmersStoredInTemporarySessionData(transaction.Session);
                CommitSession(transaction);
                // Runs after Commit and while the transaction is still open; .Result blocks the
                // caller until the asynchronous device update has finished.
                instrumentsUpdated = SetDeviceData(transaction.Session).Result;
            }

            FireRemDeactivated(sessionId, instrumentsUpdated);
        }

        /// <summary>
        /// Applies the configurable REM features for one program slot and, after the commit, fires
        /// RemSettingsRestored; if the session cannot be opened, it only logs and returns.
        /// </summary>
        public void SetDefaultRemSettings(string sessionId, ProgramSlot programSlot, RealEarMeasurementDefaultSetting defaultRemSetting)
        {
            if (!TryGetSessionForWrite(sessionId, out ISessionDataTransaction transaction))
            {
                return;
            }

            using (transaction)
            {
                //Resolve ProgramSlot.Active
                if (programSlot == ProgramSlot.Active)
                {
                    // ProgramSlot.Active is turned into the concrete slot of the session's active
                    // program, so the feature helper always receives a concrete slot.
                    programSlot = ProgramHelper.ProgramIdToProgramSlot(ProgramHelper.GetActiveProgramId(transaction.Session));
                }

                // The configuration is read and deserialized again on every call; nothing is
                // cached between calls.
                ConfigurableRemTrimmer[] configurableRemTrimmers = GetConfigurableTrimmers();
                remFeatureHelper.SetRemFeaturesForSetting(transaction.Session, configurableRemTrimmers,
                    programSlot, defaultRemSetting);

                CommitSession(transaction);
            }

            FireRemSettingsRestored(sessionId);
        }

        /// <summary>
        /// Overwrites the destination session with sourceSession.Copy() while keeping the
        /// destination's id. Empty ids or a missing source session log an error and return without
        /// raising events. A missing destination only skips the instrument validation.
        /// </summary>
        public void RestoreSessionData(string sourceSessionId, string destinationSessionId)
        {
            if (string.IsNullOrEmpty(sourceSessionId))
            {
                logging.Error("CopySessionData: sourceSessionId is null");
                return;
            }

            if (string.IsNullOrEmpty(destinationSessionId))
            {
                logging.Error("CopySessionData: destinationSessionId is null");
                return;
            }

            SessionData sourceSession = sessionStorage.GetSessionForRead(sourceSessionId);
            if (sourceSession == null)
            {
                logging.Error("CopySessionData: sourceSession {0} is null", sourceSessionId);
                return;
            }

            SessionData destinationSession = sessionStorage.GetSessionForRead(destinationSessionId);
            // Must run before the overwrite, because it compares the destination's current
            // instrument selection with the source's, and the copy replaces that selection.
            ValidateInstrumentConnection(sourceSession, destinationSession);

            SessionData sessionData;
            using (ISessionDataTransaction transaction = sessionStorage.GetSessionForWrite(destinationSessionId))
            {
                transaction.Session = sourceSession.Copy();
                // Puts the destination id on the copy, so the stored session keeps its own
                // identity.
                transaction.Session.SessionId = destinationSessionId;
                // Commits directly instead of through CommitSession, so IsSaved keeps whatever
                // value the copy carries.
                transaction.Commit();
                sessionData = transaction.Session;
            }

            // Events fire in this order: settings requery, data copied, and after the device push,
            // RemSessionRestored with that push's result.
            FireInstrumentSettingsRequerySuggested(destinationSessionId);
            FireSessionDataCopied(sourceSessionId, destinationSessionId);

            bool instrumentsUpdated = SetDeviceData(sessionData).Result;

            FireRemSessionRestored(sourceSessionId, destinationSessionId, instrumentsUpdated);
        }

        #endregion Public methods

        #region Private methods
        /// <summary>
        /// Returns default(T), which is null for the array types used here, when the text is null,
        /// empty or whitespace. Otherwise XmlSerializer parses the text and throws
        /// InvalidOperationException on malformed XML.
        /// </summary>
        private static T Deserialize<T>(string serializedObject)
        {
            if (string.IsNullOrWhiteSpace(serializedObject))
            {
                return default(T);
            }
            else
            {
                using (StringReader reader = new StringReader(serializedObject))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                    return (T)xmlSerializer.Deserialize(reader);
                }
            }
        }

        private ConfigurableRemTrimmer[] GetConfigurableTrimmers()
        {
            // Both trimmer lists come from the RealEarMeasurementManager component configuration,
            // one document each, ConfigurableTrimmers and ConstantTrimmers.
            return Deserialize<ConfigurableRemTrimmer[]>(componentConfiguration.GetConfigurationDocument("RealEarMeasurementManager", "ConfigurableTrimmers").ToString());
        }

        private ConstantRemTrimmer[] GetConstantTrimmers()
        {
            return Deserialize<ConstantRemTrimmer[]>(componentConfiguration.GetConfigurationDocument("RealEarMeasurementManager", "ConstantTrimmers").ToString());
        }

        /// <summary>
        /// Adds a uniform REM error log to the storage lookup; callers must dispose the returned
        /// transaction, which every caller here does with using.
        /// </summary>
        private bool TryGetSessionForWrite(string sessionId, out ISessionDataTransaction transaction)
        {
            if (!this.sessionStorage.TryGetSessionForWrite(sessionId, out transaction))
            {
                logging.Error("REM: Session data for sessionId:<{0}> is null", sessionId);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Marks the session as unsaved before committing, so REM changes count as unsaved work.
        /// </summary>
        private void CommitSession(ISessionDataTransaction transaction)
        {
            transaction.Session.IsSaved = false;
            transaction.Commit();
        }

        /// <summary>
        /// Returns true only when all of these hold: a medium connection with connection state
        /// exists, at least one side is connected, the facade call succeeds, and each side that was
        /// connected before the call is still connected after it. A facade exception is logged and
        /// turned into false instead of being thrown.
        /// </summary>
        private async Task<bool> SetDeviceData(SessionData sessionData)
        {
            // The Medium connection state is obtained for checking that it exists and to provide it
            // to the FittingManagerFacade method below. This method virstualy iterates though all medium connections
            // session data, inspects the session data and then binds the fitting engine and each medium to the
            // session data.
            // Reasons to set device to the fitting engine &medium:
            // 1) ReDetection: during the detection process, medium detected the wrong instrument. In which case you
            // will want to rebind the medium and the fitting engine onto the correct instrument.
            // 2) Underlying instrument was not detected at startup : fitting engine was not device data, in which case
            // you are going to set the fitting engine to the medium.
            // 3) REM restore.
            if (!this.mediumConnectionStorage.TryFindMediumConnectionForRead(sessionData.SessionId, out MediumConnectionSession mediumConnectionSession) ||
                mediumConnectionSession.ConnectionState == null)
            {
                return false;
            }

            // Sides whose status is not Connected are replaced by null before StrictSides collects
            // the sides to bind.
            StrictSide[] connectedSides = mediumConnectionSession.ConnectionState
                .Select(state => state.ConnectionStatus == InstrumentConnectionStatus.Connected ? state : null)
                .StrictSides().ToArray();

            if (connectedSides.Length == 0)
            {
                return false;
            }

            try
            {
                // ConfigureAwait(false) lets the continuation run off the caller's context, which
                // keeps the blocking .Result calls in Deactivate and RestoreSessionData from
                // deadlocking on a single-threaded context.
                await this.fittingManagerFacade.SetDeviceDataAsync(sessionData, mediumConnectionSession, connectedSides).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                this.logging.Error("fittingManagerFacade.SetDeviceData() failed: {0}", e.Message);
                return false;
            }

            // Report whether all previously connected sides are still connected.
            foreach (StrictSide strictSide in connectedSides)
            {
                // Reads each side's state again after the facade call, because binding can change
                // a side's status.
                InstrumentConnectionState connectionState =
                    mediumConnectionSession.ConnectionState.Value(strictSide);

                if (connectionState.ConnectionStatus != InstrumentConnectionStatus.Connected)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// On the destination's medium connection, disconnects each connected side whose selected
        /// instrument type differs from the source's on that side. Returns without changes when
        /// there is no destination session, no medium connection for it, or no source instrument
        /// selection.
        /// </summary>
        private void ValidateInstrumentConnection(SessionData sourceSession, SessionData destinationSession)
        {
            if (destinationSession == null)
            {
                // if session doesn't exist it means that it doesn't have a connection with its instruments
                return;
            }

            // Declared outside the try block, so finally can dispose it after an early return,
            // after the normal end or when an exception escapes.
            IMediumConnectionSessionTransaction transaction = null;
            try
            {
                if (!mediumConnectionStorage.TryFindMediumConnectionForWrite(destinationSession.SessionId, out transaction))
                {
                    return;
                }

                Sideable<InstrumentSelectionData> srcInstruments = sourceSession?.InstrumentSelection;
                if (srcInstruments == null)
                {
                    return;
                }

                Sideable<InstrumentSelectionData> destInstruments = destinationSession?.InstrumentSelection;

                List<StrictSide> disconnectSides = new List<StrictSide>();

                foreach (StrictSide strictSide in transaction.Session.ConnectionState.StrictSides())
                {
                    InstrumentConnectionState connectionState = transaction.Session.ConnectionState.Value(strictSide);

                    //ignore if it was not connected
                    if (connectionState.ConnectionStatus == InstrumentConnectionStatus.NotConnected)
                    {
                        continue;
                    }

                    // A connected side without a port ends the whole check at once, so no side is
                    // disconnected, even sides already found to differ.
                    if (string.IsNullOrEmpty(connectionState.CommunicationPort))
                    {
                        this.logging.Error("Empty port on {0}, mediumConnectionId:{1}", strictSide, transaction.Session.MediumConnectionId);
                        return;
                    }

                    // A side missing from either selection gives a null key; SameInstrumentType
                    // counts two null keys as the same type and one null key as different.
                    HipcConfiguration srcInstrumentKey = srcInstruments?.Value(strictSide)?.InstrumentKey;
                    HipcConfiguration destInstrumentKey = destInstruments?.Value(strictSide)?.InstrumentKey;
                    if (!SameInstrumentType(destInstrumentKey, srcInstrumentKey))
                    {
                        disconnectSides.Add(strictSide);
                    }
                }

                if (disconnectSides.Any())
                {
                    // Blocks until the asynchronous disconnect has finished; the medium
                    // transaction is committed only when at least one side was disconnected.
                    this.connectionEngine.Value.DisconnectInstruments(transaction.Session, disconnectSides.ToArray(), false).Wait();
                    transaction.Commit();
                }
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        /// <summary>
        /// Checks if the device type is the same with the diven fitting instrument key.
        /// </summary>
        private static bool SameInstrumentType(HipcConfiguration key1, HipcConfiguration key2)
        {
            // A key without Properties counts as absent: two absent keys match and one absent key
            // does not. Otherwise the keys' own compatibility check, which considers removable
            // speakers, decides.
            if (key1?.Properties == null)
            {
                return key2?.Properties == null;
            }

            if (key2?.Properties == null)
            {
                return false;
            }

            return key1.HipcKeyCompatibleEqualsConsideringRemovableSpeaker(key2);
        }
        #endregion Private methods

        #region Event Firing
        /// <summary>
        /// Each Fire method uses ?. on the broker, so without a broker the events are skipped
        /// instead of throwing.
        /// </summary>
        private void FireInstrumentSettingsRequerySuggested(string sessionId)
        {
            eventBroker?.InstrumentSettingsRequerySuggested(sessionId);
        }

        private void FireSessionDataCopied(string sourceSessionId, string destinationSessionId)
        {
            eventBroker?.SessionDataCopied(sourceSessionId, destinationSessionId);
        }

        private void FireRemSessionRestored(string sourceSessionId, string destinationSessionId, bool instrumentsUpdated)
        {
            eventBroker?.RemSessionRestored(sourceSessionId, destinationSessionId, instrumentsUpdated);
        }

        private void FireRemSettingsRestored(string sessionId)
        {
            eventBroker?.RemSettingsRestored(sessionId);
        }

        private void FireRemDeactivated(string sessionId, bool instrumentsUpdated)
        {
            eventBroker?.RemDeactivated(sessionId, instrumentsUpdated);
        }
        #endregion Event Firing
    }
}
