namespace Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager
{
    public enum RealEarMeasurementDefaultSetting
    {
        Speech,
        Noise,
        /// <summary>
        /// The tests expect AutoFit to take the value held before Activate, or else the Speech
        /// default.
        /// </summary>
        AutoFit
    }
}
