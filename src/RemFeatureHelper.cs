/*
 * Builds and executes trimmer actions that put REM-relevant trimmers into their default states.
 * For configurable trimmers it picks the default list for the requested setting, then applies a
 * single value, restores the value from the original REM snapshot, or picks the first default each
 * trimmer accepts. Constant trimmers get their one fixed value with no program slot. Actions from
 * all trimmers are gathered and passed in one ExecuteActions call at the end of each public
 * method.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Galmeria.Phoenix.ApplicationService.LoggingService;
using Galmeria.Phoenix.BusinessLogic;
using Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager;
using Galmeria.Phoenix.BusinessLogic.TrimmerEngine;
using Galmeria.Phoenix.Composition;

namespace Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager
{
    /// <summary>
    /// Exported as a singleton, so one instance and its injected helpers are shared.
    /// </summary>
    [Export(typeof(IRemFeatureHelper), IsSingleton = true)]
    internal class RemFeatureHelper : IRemFeatureHelper, ILoggable
    {
        private readonly ITrimmerHelper trimmerHelper;
        private readonly ISnapshotHelper snapshotHelper;

        /// <summary>
        /// Set from the optional constructor argument, so it may be null when no logging is
        /// supplied.
        /// </summary>
        ILogging ILoggable.Logging { get; set; }

        [ImportingConstructor]
        public RemFeatureHelper(ITrimmerHelper trimmerHelper, ISnapshotHelper snapshotHelper, [Instance(IsOptional = true)] ILogging logging = null)
        {
            this.trimmerHelper = trimmerHelper;
            this.snapshotHelper = snapshotHelper;

            ((ILoggable)this).Logging = logging;
        }

        public void SetRemFeaturesForSetting(SessionData sessionData, ConfigurableRemTrimmer[] configurableRemTrimmers, ProgramSlot programSlot, RealEarMeasurementDefaultSetting defaultRemSetting)
        {
            // The snapshot is read once up front because several trimmers may restore values from
            // it; it may be null, which only matters for current-value defaults.
            var remTrimmersSnapshot = this.snapshotHelper.GetOriginalSnaphotOfRemTrimmersFromTemporarySessionData(sessionData);

            var trimmerActionList = new List<TrimmerAction>();
            foreach(var configurableRemTrimmer in configurableRemTrimmers)
            {
                TrimmerAction[] trimmerActions;

                var defaultValues = GetDefaultsFromConfig(configurableRemTrimmer, defaultRemSetting);

                // A trimmer with no defaults for this setting is logged and skipped; the others
                // are still applied.
                if(defaultValues == null || defaultValues.Length == 0)
                {
                    this.Log().Error("REM: Can't read default values for " + configurableRemTrimmer.TrimmerName);
                    continue;
                }

                // One default: apply it directly, or, when it is flagged as the current value,
                // restore each of the trimmer's paths from the snapshot.
                if(defaultValues.Length == 1)
                {
                    if(!defaultValues[0].IsCurrentValue)
                    {
                        trimmerActions = this.GetTrimmerActions(sessionData, defaultValues[0].Value, configurableRemTrimmer, programSlot);
                    }
                    else
                    {
                        var trimmerPaths = this.trimmerHelper.GetTrimmerPaths(configurableRemTrimmer, programSlot, sessionData);
                        // The current-value restore works per trimmer path rather than per
                        // trimmer, looking each path up in the snapshot.
                        trimmerActions = this.SetCurrentValue(sessionData, remTrimmersSnapshot, trimmerPaths);
                    }
                }
                else
                {
                    // Several defaults are ranked options; each trimmer gets the first one it can
                    // take.
                    trimmerActions = this.SetDefaultValuesForMultipleOptions(configurableRemTrimmer, sessionData, programSlot, defaultValues);
                }

                if(trimmerActions == null || trimmerActions.Length <= 0)
                {
                    continue;
                }

                trimmerActionList.AddRange(trimmerActions);
            }

            // Called even when the list is empty, for example when every trimmer was skipped.
            this.trimmerHelper.ExecuteActions(sessionData, trimmerActionList.ToArray());
        }

        public void SetConstantFeatures(SessionData sessionData, ConstantRemTrimmer[] constantRemTrimmers)
        {
            var trimmerActionList = new List<TrimmerAction>();
            foreach(var constantRemTrimmer in constantRemTrimmers)
            {
                var defaultValue = constantRemTrimmer.DefaultValue;
                // No program slot is given for constant trimmers.
                var trimmerActions = this.GetTrimmerActions(sessionData, defaultValue.Value, constantRemTrimmer, ProgramSlot.None);

                if(trimmerActions == null || trimmerActions.Length <= 0)
                {
                    continue;
                }

                trimmerActionList.AddRange(trimmerActions);
            }

            this.trimmerHelper.ExecuteActions(sessionData, trimmerActionList.ToArray());
        }

        private TrimmerAction[] GetTrimmerActions(SessionData sessionData, string value, RemTrimmer remTrimmer, ProgramSlot programSlot)
        {
            // Null or empty default text is logged and yields null, which callers treat as no
            // actions.
            if(!string.IsNullOrEmpty(value))
            {
                return this.trimmerHelper.GetTrimmerActions(sessionData, remTrimmer, value, programSlot);
            }

            this.Log().Error(string.Format(CultureInfo.InvariantCulture, "Default value for {0} is null or empty", remTrimmer.TrimmerName));
            return null;
        }

        private TrimmerAction[] SetDefaultValuesForMultipleOptions(ConfigurableRemTrimmer configurableRemTrimmer, SessionData sessionData, ProgramSlot programSlot, DefaultValue[] defaultValues)
        {
            // Resolves the trimmers that this single REM trimmer maps to in the slot; none means
            // no actions.
            var trimmers = this.trimmerHelper.GetTrimmers(sessionData, new RemTrimmer[] { configurableRemTrimmer }, programSlot);
            if(trimmers == null || !trimmers.Any())
            {
                return null;
            }

            // Collects one chosen value per trimmer locator, applied together at the end.
            var valuesDictionary = new Dictionary<HiElementLocator, string>();
            foreach(var trimmer in trimmers)
            {
                var possibleValues = trimmer.PossibleValues;
                // A trimmer without a slot cannot be matched against the requested slot, so it is
                // logged and left out.
                if(trimmer.Locator.ProgramSlot == null)
                {
                    this.Log().Error(string.Format(CultureInfo.InvariantCulture, "Trimmer {0}.{1} has null program slot", trimmer.Locator.Unit, trimmer.Locator.Name));
                    continue;
                }

                // With ProgramSlot.All any slot is accepted; otherwise only trimmers in the
                // requested slot are set.
                if(trimmer.Locator.ProgramSlot != programSlot && programSlot != ProgramSlot.All)
                {
                    this.Log().Error(string.Format(CultureInfo.InvariantCulture, "Trimmer {0}.{1} has null program slot", trimmer.Locator.Unit, trimmer.Locator.Name));
                    continue;
                }

                // The order of defaultValues is the priority: for example, defaults [A, B] against
                // possible values [B, C] select B, while possible values [A, B, C] select A.
                var defaultValue = defaultValues.FirstOrDefault(d => possibleValues.Contains(d.Value));
                if(defaultValue?.Value == null)
                {
                    this.Log().Error(string.Format(CultureInfo.InvariantCulture, "Trimmer {0}.{1} doesn't have possible value that fit default REM setting requirement", trimmer.Locator.Unit, trimmer.Locator.Name));
                    continue;
                }

                valuesDictionary.Add(trimmer.Locator, defaultValue.Value);
            }

            // Trimmers skipped above are simply absent from the dictionary.
            return this.trimmerHelper.SetStringTrimmerValues(valuesDictionary);
        }

        private TrimmerAction[] SetCurrentValue(SessionData sessionData, RealEarMeasurementBinauralData remTrimmersSnapshot, string[] trimmerPaths)
        {
            var trimmerActionList = new List<TrimmerAction>();
            // Paths with no snapshot value or no resulting actions are skipped, so the result may
            // be an empty array but never null.
            foreach(var trimmerPath in trimmerPaths)
            {
                var trimmerCurrentValue = this.GetTrimmerCurrentValue(remTrimmersSnapshot, trimmerPath);

                if(string.IsNullOrEmpty(trimmerCurrentValue))
                {
                    continue;
                }

                var trimmerActions = this.trimmerHelper.GetTrimmerActions(sessionData, trimmerPath, trimmerCurrentValue);

                if(trimmerActions == null || trimmerActions.Length <= 0)
                {
                    continue;
                }

                trimmerActionList.AddRange(trimmerActions);
            }

            return trimmerActionList.ToArray();
        }

        private string GetTrimmerCurrentValue(RealEarMeasurementBinauralData remTrimmersSnapshot, string trimmerPath)
        {
            // Looks up the path in the saved snapshot; a missing key gives null, which the caller
            // skips.
            if(remTrimmersSnapshot != null)
            {
                remTrimmersSnapshot.Trimmers.TryGetValue(trimmerPath, out var trimmerCurrentValue);
                return trimmerCurrentValue;
            }

            this.Log().Error("REM: Trimmers snapshot is null!");

            return null;
        }

        private static DefaultValue[] GetDefaultsFromConfig(ConfigurableRemTrimmer configurableRemTrimmer, RealEarMeasurementDefaultSetting defaultRemSetting)
        {
            // AutoFit falls back to the speech defaults when it has none of its own; an unknown
            // setting returns null and the caller skips the trimmer.
            switch(defaultRemSetting)
            {
                case RealEarMeasurementDefaultSetting.Speech:
                    return configurableRemTrimmer.DefaultValuesSpeech;
                case RealEarMeasurementDefaultSetting.Noise:
                    return configurableRemTrimmer.DefaultValuesNoise;
                case RealEarMeasurementDefaultSetting.AutoFit:
                    return configurableRemTrimmer.DefaultValuesAutoFit ?? configurableRemTrimmer.DefaultValuesSpeech;
                default:
                    return null;
            }
        }
    }
}
