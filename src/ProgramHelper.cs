/*
 * Maps session program data onto program slots: it reads the first instrument's program setups,
 * keeps only the four standard programs, and converts each program id to its matching slot. The
 * active program id comes from the fitting control state.
 */
using System.Collections.Generic;
using System.Linq;
using Galmeria.Phoenix.BusinessLogic;

namespace Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager
{
    internal static class ProgramHelper
    {
        public static ProgramId GetActiveProgramId(SessionData session)
        {
            // With no fitting control state, the enum's default value is returned.
            return session.FittingControlState?.ActiveProgram ?? default(ProgramId);
        }

        public static List<ProgramSetup> GetUserPrograms(this ProgramSetup[] programSetups)
        {
            return programSetups.Where(item => IsStandardProgram(item.ProgramId)).ToList();
        }

        public static ProgramSlot ProgramIdToProgramSlot(ProgramId programId)
        {
            switch(programId)
            {
                case ProgramId.Standard1:
                    return ProgramSlot.Program1;
                case ProgramId.Standard2:
                    return ProgramSlot.Program2;
                case ProgramId.Standard3:
                    return ProgramSlot.Program3;
                case ProgramId.Standard4:
                    return ProgramSlot.Program4;
                // Any id other than the four standard ones yields ProgramSlot.None.
                default:
                    return ProgramSlot.None;
            }
        }

        public static ProgramSlot[] GetAllUserPrograms(SessionData sessionData)
        {
            // Returns null when there is no instrument selection entry; only the first selected
            // instrument is read.
            var programSetups = sessionData.InstrumentSelection.AsEnumerable().FirstOrDefault()?.Programs.ProgramSetups.GetUserPrograms();
            return programSetups?.Select(programSetup => ProgramIdToProgramSlot(programSetup.ProgramId)).ToArray();
        }

        private static bool IsStandardProgram(ProgramId programId)
        {
            return programId == ProgramId.Standard1 || programId == ProgramId.Standard2 || programId == ProgramId.Standard3 || programId == ProgramId.Standard4;
        }
    }
}
