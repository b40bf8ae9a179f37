/*
 * Holds REM state saved in the session: trimmer values keyed by trimmer path and the completed
 * automatic adaptation for each side, with Copy producing an independent duplicate.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager
{
    using Galmeria.Phoenix.BusinessLogic;

    /// <summary>
    ///     Data object to be stored during session, to be restored when finishing a REM session.
    /// </summary>
    [SessionDataContract]
    [DataContract]
    [KnownType(typeof(Dictionary<string, string>))]
    public class RealEarMeasurementBinauralData
    {
        /// <summary>
        /// Maps trimmer path to value as a string; RemFeatureHelper reads it to restore current
        /// values.
        /// </summary>
        [DataMember(Order = 10)]
        public Dictionary<string, string> Trimmers { get; set; }

        [DataMember(Order = 20)]
        public Sideable<AutomaticAdaptationInfo> CompletedAutomaticAdaptation { get; set; }

        public RealEarMeasurementBinauralData Copy()
        {
            var copyData = new RealEarMeasurementBinauralData();

            if(this.Trimmers != null)
            {
                // A new dictionary, so adding or removing entries in the copy does not alter the
                // original; keys and values are strings.
                copyData.Trimmers = new Dictionary<string, string>(this.Trimmers);
            }

            if(this.CompletedAutomaticAdaptation != null)
            {
                // Each side is copied on its own, and a null side stays null.
                copyData.CompletedAutomaticAdaptation = new Sideable<AutomaticAdaptationInfo>
                                                            {
                                                                Left = this.CompletedAutomaticAdaptation.Left?.Copy(),
                                                                Right = this.CompletedAutomaticAdaptation.Right?.Copy()
                                                            };
            }

            return copyData;
        }
    }
}
