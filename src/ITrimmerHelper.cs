/*
 * Declares operations that turn REM trimmer definitions into trimmer-engine objects. It resolves
 * trimmers and their paths for a program slot, builds actions that set new string values, and
 * executes those actions against a session.
 */
using System.Collections.Generic;
using Galmeria.Phoenix.BusinessLogic.TrimmerEngine;
using Galmeria.Phoenix.Composition;

namespace Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager
{
    internal interface ITrimmerHelper
    {
        Trimmer[] GetTrimmers(SessionData sessionData, RemTrimmer[] remTrimmers, ProgramSlot programSlot);
        TrimmerAction[] GetTrimmerActions(SessionData sessionData, string trimmerPath, string newValue);
        TrimmerAction[] GetTrimmerActions(SessionData sessionData, RemTrimmer remTrimmer, string newValue, ProgramSlot programSlot);
        /// <summary>
        /// Takes values keyed by element locator instead of by path, and needs no session or
        /// program slot.
        /// </summary>
        TrimmerAction[] SetStringTrimmerValues(Dictionary<HiElementLocator, string> valuesToSet);
        void ExecuteActions(SessionData sessionData, TrimmerAction[] trimmerActions);
        string[] GetTrimmerPaths(RemTrimmer remTrimmer, ProgramSlot programSlot, SessionData sessionData);
    }
}
