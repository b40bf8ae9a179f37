using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Galmeria.Phoenix.ApplicationService.LoggingService;
using Galmeria.Phoenix.BusinessLogic.EventBroker;
using Galmeria.Phoenix.BusinessLogic.TrimmerEngine;
using Galmeria.Phoenix.Composition;

namespace Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager
{
    [Export(typeof(ITrimmerHelper), IsSingleton = true)]
    internal class TrimmerHelper : ITrimmerHelper, ILoggable
    {
        private readonly ITrimmerEngine trimmerEngine;
        private readonly IFittingEngineEventBroker callback;

        /// <summary>
        /// Initializes a new instance of the <see cref="TrimmerHelper"/> class.
        /// </summary>
        /// <param name="trimmerEngine">Trimmer engine instance used to execute trimmers.</param>
        /// <param name="callback">Callback to relay changes in responses and trimmers. Can be <code>null</code>.</param>
        /// <param name="logging">Logging instance used for this class. If Null, logging in this class won't be performed.</param>
        [ImportingConstructor]
        public TrimmerHelper(ITrimmerEngine trimmerEngine, IFittingEngineEventBroker callback, [Instance(IsOptional = true)]ILogging logging = null)
        {
            this.trimmerEngine = trimmerEngine;
            this.callback = callback;

            ((ILoggable)this).Logging = logging;
        }

        /// <summary>
        /// Gets or sets the logging instance that this class uses. If this property is Null, logging in this class won't be performed.
        /// </summary>
        ILogging ILoggable.Logging { get; set; }

        private static string GetTrimmerQuery(RemTrimmer remTrimmer, ProgramSlot programSlot)
        {
            var programInfo = AddProgramSlotInfoToQuery(remTrimmer, programSlot);
            var sideInfo = AddSideInfoToQuery(remTrimmer);

            // Builds a query such as
            // SystemPart=HearingInstrument\Side=*\ProgramSlot=*\Unit=U\Name=N; the side and
            // program parts are empty strings when they do not apply, so the format stays valid
            // for every scope.
            return string.Format(CultureInfo.InvariantCulture, @"SystemPart={0}{1}{2}\Unit={3}\Name={4}", remTrimmer.SystemPartScope, sideInfo, programInfo, remTrimmer.TrimmerUnit, remTrimmer.TrimmerName);
        }

        private static string AddSideInfoToQuery(RemTrimmer remTrimmer)
        {
            // Only hearing-instrument trimmers are sided; any other system part gets no Side
            // segment, and the comparison is case-sensitive.
            if (remTrimmer.SystemPartScope != "HearingInstrument")
            {
                return string.Empty;
            }

            // The wildcard asks the engine for both sides at once, so one query can return a
            // locator per fitted side.
            return @"\Side=*";
        }

        private static string AddProgramSlotInfoToQuery(RemTrimmer remTrimmer, ProgramSlot programSlot)
        {
            var programSlotPart = string.Empty;
            // Non-program trimmers get no ProgramSlot segment, so the programSlot argument is
            // ignored for them.
            if (remTrimmer.TrimmerScope == "Program")
            {
                programSlotPart = @"\ProgramSlot=";
                // ProgramSlot.All becomes the "*" wildcard; any other slot is written as its enum
                // name.
                programSlotPart += programSlot == ProgramSlot.All ? "*" : programSlot.ToString();
            }

            return programSlotPart;
        }

        private HiElementLocator[] GetTrimmerLocators(SessionData sessionData, RemTrimmer remTrimmer, ProgramSlot programSlot)
        {
            var query = GetTrimmerQuery(remTrimmer, programSlot);

            var trimmerParameter = new TrimmerParameter(sessionData);
            return trimmerEngine.QueryTrimmerLocator(trimmerParameter, new[] { query });
        }

        /// <summary>
        /// Retrieves Trimmers based on Trimmer paths
        /// </summary>
        /// <param name="sessionData">Session data parameter</param>
        /// <param name="remTrimmer">Trimmer name</param>
        /// <param name="programSlot">User program to query for or 'All' for all user programs.</param>
        /// <returns>Response object which contains information about the trimmers.</returns>
        private Trimmer[] QueryTrimmers(SessionData sessionData, RemTrimmer remTrimmer, ProgramSlot programSlot)
        {
            var trimmerParameter = new TrimmerParameter(sessionData);
            var locators = GetTrimmerLocators(sessionData, remTrimmer, programSlot);
            return trimmerEngine.GetTrimmers(trimmerParameter, locators);
        }

        private void ApplyTrimmerActionResult(SessionData sessionData, TrimmerActionResult actionResult)
        {
            // The configuration is taken over and the session marked unsaved only when the engine
            // reports at least one modified trimmer; an empty or null list leaves the session
            // untouched.
            if (actionResult.HISystemConfiguration != null && actionResult.ModifiedTrimmers != null && actionResult.ModifiedTrimmers.Any())
            {
                sessionData.HISystemConfiguration = actionResult.HISystemConfiguration; 
                sessionData.IsSaved = false;

                OnTrimmerChanged(sessionData.SessionId, actionResult.ModifiedTrimmers);
            }

            // Handling curve changes.
            var rawModifiedCurves = actionResult.ModifiedCurves;
            // Curve changes are reported on their own, even when no trimmer change was applied
            // above.
            if (rawModifiedCurves != null && rawModifiedCurves.AsEnumerable().Any())
            {
                OnResponseChanged(sessionData.SessionId, rawModifiedCurves);
            }
        }
        private void OnTrimmerChanged(string sessionId, IEnumerable<HiElementLocator> trimmerLocators)
        {
            // Without a callback there is no one to notify, so the locators are not even
            // converted.
            if (trimmerLocators == null || callback == null)
            {
                return;
            }

            var changedTrimmers = trimmerLocators.Select(locator => locator.ToString()).ToArray();
            callback?.TrimmerChanged(sessionId, changedTrimmers);
        }

        private void OnResponseChanged(string sessionId, Sideable<ResponseCurveScope[]> rawModifiedCurves)
        {
            if (rawModifiedCurves == null || callback == null)
            {
                return;
            }

            // First: Restore sided responses and put them in a nicely structured dictionary [Side, DictionaryOfResponses]
            var modifiedCurves = new Sideable<Dictionary<CurveType, List<ProgramSlot>>>(); // Dictionary<CurveType, [user programs]>
            // StrictSides walks only the sides that hold a value; a side with an empty scope array
            // adds no entry to the result.
            foreach (var side in rawModifiedCurves.StrictSides())
            {
                var curveScopes = rawModifiedCurves.Value(side);
                if (curveScopes.Any())
                {
                    if (!modifiedCurves.HasSide(side))
                    {
                        modifiedCurves.Assign(side, new Dictionary<CurveType, List<ProgramSlot>>());
                    }

                    var sideResult = modifiedCurves.Value(side);
                    foreach (var curveScope in curveScopes)
                    {
                        if (!sideResult.ContainsKey(curveScope.CurveType))
                        {
                            sideResult[curveScope.CurveType] = new List<ProgramSlot>();
                        }

                        // The same curve type and program can be reported more than once, so
                        // duplicates are dropped here; e.g. two scopes for one curve type in
                        // program 1 yield a single entry with Programs [1].
                        if (!sideResult[curveScope.CurveType].Contains(curveScope.Program))
                        {
                            sideResult[curveScope.CurveType].Add(curveScope.Program);
                        }
                    }
                }
            }

            // Second: Organize data in model structures closer to what the client code needs (for example, build Sideables again). 
            var resultModifiedCurves = new Sideable<ChangedResponseCurve[]>();
            foreach (var side in modifiedCurves.StrictSides())
            {
                Dictionary<CurveType, List<ProgramSlot>> programsWithResponseChanged = modifiedCurves.Value(side);
                // Each side gets one ChangedResponseCurve per distinct curve type, so the array is
                // sized from the dictionary count.
                var curveArray = new ChangedResponseCurve[programsWithResponseChanged.Count];
                int i = 0;
                foreach (KeyValuePair<CurveType, List<ProgramSlot>> entry in programsWithResponseChanged)
                {
                    curveArray[i] = new ChangedResponseCurve
                    {
                        CurveType = entry.Key,
                        Programs = entry.Value.ToArray()
                    };
                    i++;
                }

                resultModifiedCurves.Assign(side, curveArray);
            }

            // Third: Notify
            if (resultModifiedCurves.AsEnumerable().Any())
            {
                callback?.ResponseChanged(sessionId, resultModifiedCurves);
            }
        }

        /// <summary>
        /// Runs one engine query per REM trimmer and joins the results in input order; an empty
        /// array gives an empty result.
        /// </summary>
        public Trimmer[] GetTrimmers(SessionData sessionData, RemTrimmer[] remTrimmers, ProgramSlot programSlot)
        {
            var trimmers = new List<Trimmer>();
            foreach (var remTrimmer in remTrimmers)
            {
                var results = QueryTrimmers(sessionData, remTrimmer, programSlot);
                foreach (var trimmer in results)
                {
                    trimmers.Add(trimmer);
                }
            }

            return trimmers.ToArray();
        }

        /// <summary>
        /// Gets TrimmerActions based on trimmer path and a string value to set to those trimmers
        /// </summary>
        /// <param name="sessionData">Fitting session's data</param>
        /// <param name="trimmerPath">TrimmerEngine Trimmer path</param>
        /// <param name="newValue">String value to set the queried trimmers to</param>
        /// <returns>Collection of trimmer actions based on the path</returns>
        public TrimmerAction[] GetTrimmerActions(SessionData sessionData, string trimmerPath, string newValue)
        {
            // The path goes to the engine as given, so it may hold wildcards and match many
            // locators; each match gets the same value.
            var trimmerParameter = new TrimmerParameter(sessionData);

            var locators = trimmerEngine.QueryTrimmerLocator(trimmerParameter, new[] { trimmerPath });
            var actions = new List<TrimmerAction>();

            foreach (var locator in locators)
            {
                var action = new TrimmerAction { Locator = locator, Value = newValue };
                actions.Add(action);
            }
            return actions.ToArray();
        }

        /// <summary>
        /// Gets the trimmer actions.
        /// </summary>
        /// <param name="sessionData">The session data.</param>
        /// <param name="remTrimmer">The REM trimmer.</param>
        /// <param name="newValue">The new value.</param>
        /// <param name="programSlot">User program to query for or 'All' for all user programs.</param>
        /// <returns>New trimmer action array.</returns>
        public TrimmerAction[] GetTrimmerActions(SessionData sessionData, RemTrimmer remTrimmer, string newValue, ProgramSlot programSlot)
        {
            // With ProgramSlot.All or a sided trimmer, this can yield several locators, each set
            // to the same newValue.
            var trimmerLocators = GetTrimmerLocators(sessionData, remTrimmer, programSlot);

            var actions = new List<TrimmerAction>();
            foreach (var locator in trimmerLocators)
            {
                var action = new TrimmerAction { Locator = locator, Value = newValue };
                actions.Add(action);
            }

            return actions.ToArray();
        }

        /// <summary>
        /// Only builds actions from the pairs; nothing is executed until ExecuteActions is called.
        /// </summary>
        public TrimmerAction[] SetStringTrimmerValues(Dictionary<HiElementLocator, string> valuesToSet)
        {
            var trimmerActions = new List<TrimmerAction>();

            foreach (var pair in valuesToSet)
            {
                var trimmerAction = new TrimmerAction()
                {
                    Locator = pair.Key,
                    Value = pair.Value
                };
                trimmerActions.Add(trimmerAction);
            }
            return trimmerActions.ToArray();
        }

        /// <summary>
        /// Executes the trimmer actions.
        /// </summary>
        /// <param name="sessionData">The session data.</param>
        /// <param name="trimmerActions">The trimmer actions.</param>
        public void ExecuteActions(SessionData sessionData, TrimmerAction[] trimmerActions)
        {
            TrimmerParameter trimmerParameter = new TrimmerParameter(sessionData);
            // The engine result is applied to the session before returning, so
            // HISystemConfiguration and IsSaved change on this call.
            TrimmerActionResult trimmerActionResult = trimmerEngine.Execute(trimmerParameter, trimmerActions);
           ApplyTrimmerActionResult(sessionData, trimmerActionResult);
        }

        /// <summary>
        /// Gets the trimmer paths.
        /// </summary>
        /// <param name="remTrimmer">The REM trimmer.</param>
        /// <param name="programSlot">The program slot.</param>
        /// <param name="sessionData">The session data.</param>
        /// <returns>The trimmer paths for the given parameters.</returns>
        public string[] GetTrimmerPaths(RemTrimmer remTrimmer, ProgramSlot programSlot, SessionData sessionData)
        {
            // Paths are built only for sides present in the instrument selection; a selection with
            // no side yields no hearing-instrument paths.
            var strictSides = sessionData.InstrumentSelection.StrictSides().ToArray();
            var trimmerPaths = new List<string>();
            if (programSlot == ProgramSlot.All)
            {
                // Unlike the query path, which uses a "*" wildcard, this expands All into one path
                // per user program of the session.
                var allprograms = ProgramHelper.GetAllUserPrograms(sessionData);
                foreach (var program in allprograms)
                {
                    CreateTrimmerPath(remTrimmer, trimmerPaths, program, strictSides);
                }

            }
            else
            {
                CreateTrimmerPath(remTrimmer, trimmerPaths, programSlot, strictSides);
            }

            return trimmerPaths.ToArray();
        }

        /// <summary>
        /// Creates the trimmer path.
        /// </summary>
        /// <param name="remTrimmer">The REM trimmer.</param>
        /// <param name="paths">The result list to add the new path to.</param>
        /// <param name="program">The program slot.</param>
        /// <param name="strictSides">The strict sides.</param>
        private static void CreateTrimmerPath(RemTrimmer remTrimmer, List<string> paths, ProgramSlot program, StrictSide[] strictSides)
        {
            if (remTrimmer.SystemPartScope == "HearingInstrument")
            {
                foreach (var side in strictSides)
                {
                    // One path per side and program; e.g. two sides and three programs give six
                    // paths.
                    paths.Add(string.Format(CultureInfo.InvariantCulture, @"SystemPart={0}\Side={1}\ProgramSlot={2}\Unit={3}\Name={4}",
                        remTrimmer.SystemPartScope, side, program.ToString(), remTrimmer.TrimmerUnit, remTrimmer.TrimmerName));
                }
            }
            else
            {
                paths.Add(string.Format(CultureInfo.InvariantCulture, @"SystemPart={0}\ProgramSlot={1}\Unit={2}\Name={3}",
                    remTrimmer.SystemPartScope, program.ToString(), remTrimmer.TrimmerUnit, remTrimmer.TrimmerName));
            }
        }
    }
}
