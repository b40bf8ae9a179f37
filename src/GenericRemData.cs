/*
 * Session data object holding one REM binaural record per array entry, serializable as a data
 * contract; Copy builds a new instance whose array and each of its elements are fresh copies.
 */
using System.Runtime.Serialization;

namespace Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager
{
    using Galmeria.Phoenix.BusinessLogic;

    [SessionDataContract]
    [DataContract]
    public class GenericRemData : IGenericDataObject
    {
        [DataMember]
        public RealEarMeasurementBinauralData[] RemBinauralData { get; set; }

        public IGenericDataObject Copy()
        {
            var copyData = new GenericRemData();

            // A null array stays null in the copy rather than becoming empty.
            if(this.RemBinauralData != null)
            {
                copyData.RemBinauralData = new RealEarMeasurementBinauralData[this.RemBinauralData.Length];
                for(var programIx = 0; programIx < this.RemBinauralData.Length; programIx++)
                {
                    copyData.RemBinauralData[programIx] = this.RemBinauralData[programIx].Copy();
                }
            }

            return copyData;
        }
    }
}
