/*
 * Keeps a stack of REM trimmer snapshots in the session's temporary data, stored as one entry in
 * `TemporaryData.BinauralValues` under the snapshot type's name. Saving reads the current
 * program's trimmer values and automatic adaptation info and appends them as a new snapshot.
 * Loading re-applies the newest snapshot through the trimmer helper without removing it. Getting
 * the original returns the oldest snapshot without applying it. Deleting drops the newest snapshot
 * and removes the whole entry once none remain. All state lives in the passed `SessionData`; the
 * instance holds only the trimmer helper and logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galmeria.Phoenix.ApplicationService.LoggingService;
using Galmeria.Phoenix.Composition;
using Galmeria.Phoenix.BusinessLogic.TrimmerEngine;
using Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager;
using Galmeria.Phoenix.BusinessLogic;
using System.Diagnostics.CodeAnalysis;

namespace Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager
{
    /// <summary>
    /// Exported as a singleton, so one instance serves every caller, which is why snapshot state is
    /// kept in `SessionData` and not in fields.
    /// </summary>
    [Export(typeof(ISnapshotHelper), IsSingleton = true)]
    internal class SnapshotHelper : ISnapshotHelper, ILoggable
    {
        /// <summary>
        /// Key of the `BinauralValues` entry; store, load and delete all match on this same name,
        /// so they share one entry.
        /// </summary>
        private readonly string remSnapshotTypeName = typeof(RealEarMeasurementBinauralData).Name;
        private readonly ITrimmerHelper trimmerHelper;

        ILogging ILoggable.Logging { get; set; }

        /// <summary>
        /// Injected by the composition container.
        /// </summary>
        /// <param name="trimmerHelper"> Trimmer helper object</param>
        [ImportingConstructor]
        public SnapshotHelper(ITrimmerHelper trimmerHelper,
            [Instance(IsOptional = true)] ILogging logging = null)
        {
            this.trimmerHelper = trimmerHelper;
            ((ILoggable)this).Logging = logging;
        }

        #region private functions

        /// <summary>
        /// The adaptation info for each side is copied, so later changes to the session do not
        /// alter the snapshot; a side with no instrument or no info is stored as null.
        /// </summary>
        private RealEarMeasurementBinauralData CreateRealEarMeasurementBinauralData(BusinessLogic.SessionData sessionData,
            RemTrimmer[] allRemTrimmers)
        {
            RealEarMeasurementBinauralData result = new RealEarMeasurementBinauralData
            {
                Trimmers = new Dictionary<String, String>(),
                CompletedAutomaticAdaptation = new Sideable<BusinessLogic.AutomaticAdaptationInfo>
                {
                    Left = sessionData.InstrumentSelection.Left?.CompletedAutomaticAdaptation?.Copy(),
                    Right = sessionData.InstrumentSelection.Right?.CompletedAutomaticAdaptation?.Copy()
                }
            };

            // Only trimmers of the currently selected program are captured. Locator strings must
            // be distinct, since `Dictionary.Add` throws on a duplicate key.
            foreach (Trimmer trimmer in trimmerHelper.GetTrimmers(sessionData, allRemTrimmers, ProgramSlot.CurrentlySelected))
            {
                // Trimmers with fewer than two possible values are not recorded, so they are never
                // restored on load.
                if (trimmer.PossibleValues.Length >= 2)
                {
                    result.Trimmers.Add(trimmer.Locator.ToString(), trimmer.Value);
                }
            }
            return result;
        }

        /// <summary>
        /// Appends to the end of the array, so the last element is the newest snapshot and the
        /// first is the oldest.
        /// </summary>
        private void StoreSnaphotOfTrimmersInTemporarySessionData(SessionData sessionData, RealEarMeasurementBinauralData dataToStore)
        {
            if (sessionData.TemporaryData == null)
            {
                sessionData.TemporaryData = new GenericSystemData();
            }

            // Works on a list copy because `BinauralValues` is an array; a null array starts an
            // empty list.
            List<GenericDataValue> list = (sessionData.TemporaryData.BinauralValues?.ToList()) ?? new List<GenericDataValue>();
            GenericDataValue snapshotEntry = list.FirstOrDefault(x => x.Name == this.remSnapshotTypeName);
            if (snapshotEntry == null)
            {
                snapshotEntry = new GenericDataValue { Name = this.remSnapshotTypeName };
                list.Add(snapshotEntry);
            }
            // If the entry has no data or data of another type, a fresh `GenericRemData` replaces
            // it and any earlier content is dropped.
            GenericRemData data = snapshotEntry.Data as GenericRemData ?? new GenericRemData();
            if (data.RemBinauralData != null)
            {
                // Grows the array by one: with 2 existing snapshots a 3-slot array is made and the
                // new one goes to index 2.
                RealEarMeasurementBinauralData[] newArray = new RealEarMeasurementBinauralData[data.RemBinauralData.Length + 1];
                Array.Copy(data.RemBinauralData, newArray, data.RemBinauralData.Length);
                newArray[data.RemBinauralData.Length] = dataToStore;
                data.RemBinauralData = newArray;
            }
            else
            {
                data.RemBinauralData = new[] { dataToStore };
            }
            snapshotEntry.Data = data;
            // The list is a copy, so the array must be written back for an added entry to persist.
            sessionData.TemporaryData.BinauralValues = list.ToArray();
        }

        /// <summary>
        /// Returns the most recently saved snapshot, or null (with a warning) if there is none.
        /// </summary>
        private RealEarMeasurementBinauralData LoadTheLastSnapshotOfTrimmersFromTemporarySessionData(SessionData sessionData)
        {
            RealEarMeasurementBinauralData result = this.GetGenericRemData(sessionData)?.RemBinauralData?.LastOrDefault();
            this.CheckSnapshot(result);
            return result;
        }

        /// <summary>
        /// Returns the earliest snapshot still stored, since saves append at the end and deletes
        /// remove only from the end.
        /// </summary>
        private RealEarMeasurementBinauralData LoadTheFirstSnapshotOfTrimmersFromTemporarySessionData(SessionData sessionData)
        {
            RealEarMeasurementBinauralData result = this.GetGenericRemData(sessionData)?.RemBinauralData?.FirstOrDefault();
            this.CheckSnapshot(result);
            return result;
        }

        /// <summary>
        /// Get GenericRemData from the sessionData.TemporaryData.
        /// </summary>
        private GenericRemData GetGenericRemData(SessionData sessionData)
        {
            // Yields null if temporary data, the values array or the named entry is missing, or if
            // its data is not `GenericRemData`.
            return sessionData.TemporaryData?.BinauralValues?.FirstOrDefault(x => x.Name == this.remSnapshotTypeName)?.Data as GenericRemData;
        }

        /// <summary>
        /// Check the snapshot.
        /// </summary>
        /// <param name="result"> Snapshot data.</param>
        private void CheckSnapshot(RealEarMeasurementBinauralData result)
        {
            // A missing snapshot is only logged; each caller decides how to handle the null.
            if (result == null)
            {
                this.Log().Warn("REMManager.LoadSnapshot: Snapshot doesn't exist in Rem temporary data");
            }
        }

        /// <summary>
        /// Collects the actions for every stored trimmer first and executes them in one call. Null
        /// or empty action arrays are skipped.
        /// </summary>
        private void ApplySnapshotOfTrimmersToTrimmerEngine(SessionData sessionData, RealEarMeasurementBinauralData snapshotOfTrimmers)
        {
            List<TrimmerAction> allTrimmerActions = new List<TrimmerAction>();

            foreach (KeyValuePair<String, String> pair in snapshotOfTrimmers.Trimmers)
            {
                String locator = pair.Key;
                String value = pair.Value;
                TrimmerAction[] actions = trimmerHelper.GetTrimmerActions(sessionData, locator, value);
                if (actions != null && actions.Length != 0)
                {
                    allTrimmerActions.AddRange(actions);
                }
            }

            trimmerHelper.ExecuteActions(sessionData, allTrimmerActions.ToArray());

            // Only sides present in the snapshot overwrite the session's adaptation info; a null
            // side leaves the current value unchanged. Copies keep the stored snapshot independent
            // of later edits.
            Sideable<AutomaticAdaptationInfo> completedAutomaticAdaptation = snapshotOfTrimmers.CompletedAutomaticAdaptation;
            if (completedAutomaticAdaptation != null)
            {
                if (completedAutomaticAdaptation.Left != null)
                {
                    sessionData.InstrumentSelection.Left.CompletedAutomaticAdaptation = completedAutomaticAdaptation.Left.Copy();
                }

                if (completedAutomaticAdaptation.Right != null)
                {
                    sessionData.InstrumentSelection.Right.CompletedAutomaticAdaptation = completedAutomaticAdaptation.Right.Copy();
                }
            }
        }

        #endregion private functions

        #region ISnapshotHelper Members

        /// <summary>
        /// Save snaphot of trimmers
        /// </summary>
        /// <param name="sessionData"> sessionData is memory of the Trimmer.</param>
        /// <param name="allRemTrimmers"> All Rem Trimmers </param>
        public void SaveSnaphotOfRemTrimmersInTemporarySessionData(SessionData sessionData, RemTrimmer[] allRemTrimmers)
        {
            // Builds the snapshot from the current state, then appends it.
            RealEarMeasurementBinauralData snapshotOfTrimmers = this.CreateRealEarMeasurementBinauralData(sessionData, allRemTrimmers);
            this.StoreSnaphotOfTrimmersInTemporarySessionData(sessionData, snapshotOfTrimmers);
        }

        public void LoadSnaphotOfRemTrimmersFromTemporarySessionData(SessionData sessionData)
        {
            // The snapshot is not removed, so repeated loads re-apply the same one until it is
            // deleted.
            RealEarMeasurementBinauralData snapshotOfTrimmers = this.LoadTheLastSnapshotOfTrimmersFromTemporarySessionData(sessionData);
            if (snapshotOfTrimmers != null)
            {
                this.ApplySnapshotOfTrimmersToTrimmerEngine(sessionData, snapshotOfTrimmers);
            }
        }

        /// <summary>
        /// Returns the oldest stored snapshot without applying it to the trimmer engine.
        /// </summary>
        public RealEarMeasurementBinauralData GetOriginalSnaphotOfRemTrimmersFromTemporarySessionData(SessionData sessionData)
        {
            return this.LoadTheFirstSnapshotOfTrimmersFromTemporarySessionData(sessionData);
        }

        /// <summary>
        /// Removes only the newest snapshot; the older ones stay.
        /// </summary>
        public void DeleteSnapshotOfRemTrimmersStoredInTemporarySessionData(SessionData sessionData)
        {
            // A null list here means there is no temporary data or no values array; the
            // null-conditional lookup below then yields null and takes the warning path.
            List<GenericDataValue> list = (sessionData.TemporaryData?.BinauralValues?.ToList());
            GenericDataValue snapshotEntry = list?.FirstOrDefault(x => x.Name == this.remSnapshotTypeName);
            if (snapshotEntry == null)
            {
                this.Log().Warn("REMManager.DeleteSnapshot: RemData doesn't exist in TemporaryData.BinauralValues");
                return;
            }
            GenericRemData data = snapshotEntry.Data as GenericRemData;
            RealEarMeasurementBinauralData[] snapshots = data?.RemBinauralData;
            if (snapshots == null || snapshots.Length < 1)
            {
                this.Log().Warn("REMManager.DeleteSnapshot: Snapshot doesn't exist in Rem temporary data");
                return;
            }
            // Keeps all but the last element: with 3 snapshots, the first 2 are copied.
            RealEarMeasurementBinauralData[] remainingSnapshots = new RealEarMeasurementBinauralData[snapshots.Length - 1];
            Array.Copy(snapshots, remainingSnapshots, snapshots.Length - 1);
            if (remainingSnapshots.Length != 0)
            {
                data.RemBinauralData = remainingSnapshots;
                snapshotEntry.Data = data;
            }
            else
            {
                // When the final snapshot goes, the whole entry is removed, so later lookups find
                // no entry and a later save starts a fresh one.
                list.Remove(snapshotEntry);
            }
            // Writes the modified list copy back so the removal persists.
            sessionData.TemporaryData.BinauralValues = list.ToArray();
        }

        #endregion ISnapshotHelper Members
    }
}
