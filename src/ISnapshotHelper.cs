/*
 * Declares how REM trimmer values are kept in a session's temporary data. They can be saved,
 * loaded back, read as binaural data or deleted. The manager saves them on Activate, then loads
 * and deletes them on Deactivate.
 */
using Galmeria.Phoenix.Composition;

namespace Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager
{
    internal interface ISnapshotHelper
    {
        void SaveSnaphotOfRemTrimmersInTemporarySessionData(SessionData sessionData, RemTrimmer[] allRemTrimmers);
        void LoadSnaphotOfRemTrimmersFromTemporarySessionData(SessionData sessionData);
        RealEarMeasurementBinauralData GetOriginalSnaphotOfRemTrimmersFromTemporarySessionData(SessionData sessionData);
        void DeleteSnapshotOfRemTrimmersStoredInTemporarySessionData(SessionData sessionData);
    }
}
