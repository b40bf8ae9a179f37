/*
 * Declares how the manager writes real-ear-measurement features into a session: configurable
 * features per program slot and default setting, and constant features.
 */
using Galmeria.Phoenix.Composition;

namespace Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager
{
    internal interface IRemFeatureHelper
    {
        void SetRemFeaturesForSetting(SessionData sessionData, ConfigurableRemTrimmer[] configurableRemTrimmers, ProgramSlot programSlot, RealEarMeasurementDefaultSetting defaultRemSetting);
        void SetConstantFeatures(SessionData sessionData, ConstantRemTrimmer[] constantRemTrimmers);
    }
}
