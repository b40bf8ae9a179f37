namespace Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager
{
    /// <summary>
    /// Real ear measurement: sets the instrument up for a measurement and puts it back afterwards.
    /// </summary>
    public interface IRealEarMeasurementManager
    {
        void Activate(string sessionId);
        void Deactivate(string sessionId);
        void SetDefaultRemSettings(string sessionId, ProgramSlot programSlot, RealEarMeasurementDefaultSetting defaultRemSetting);
        void RestoreSessionData(string sourceSessionId, string destinationSessionId);
    }
}
