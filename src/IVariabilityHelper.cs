/*
 * Declares one query: whether the selected instruments support dual microphones.
 */
using Galmeria.Phoenix.Composition;

namespace Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager
{
    internal interface IVariabilityHelper
    {
        bool IsDualMicrophoneSupported(Sideable<InstrumentSelectionData> instruments);
    }
}
