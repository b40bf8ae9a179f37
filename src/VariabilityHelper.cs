/*
 * Reports whether a dual microphone is available by checking each side's instrument and returning
 * true when either side matches.
 */
using Galmeria.Phoenix.BusinessLogic.TrimmerEngine;
using Galmeria.Phoenix.ApplicationService.LoggingService;
using Galmeria.Phoenix.Composition;

namespace Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager
{
    [Export(typeof(IVariabilityHelper), IsSingleton = true)]
    internal class VariabilityHelper : IVariabilityHelper
    {
        public bool IsDualMicrophoneSupported(Sideable<InstrumentSelectionData> instruments)
        {
            // A side with no instrument counts as not dual, and only an exact, case-sensitive
            // string match counts.
            var isMicroPhoneDualSupportedOnLeft = instruments.Left != null && instruments.Left.InstrumentKey.Microphone() == "HIPC.Microphone.Dual";
            var isMicroPhoneDualSupportedOnRight = instruments.Right != null && instruments.Right.InstrumentKey.Microphone() == "HIPC.Microphone.Dual";

            // With both sides empty, the result is false.
            return isMicroPhoneDualSupportedOnLeft || isMicroPhoneDualSupportedOnRight;
        }
    }
}
