/*
 * Describes REM trimmers whose default values are bound from XML: configurable trimmers hold one
 * default list per setting, constant trimmers hold a single fixed default.
 */
using System.Xml.Serialization;

namespace Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager
{
    public class ConfigurableRemTrimmer : RemTrimmer
    {
        public DefaultValue[] DefaultValuesSpeech { get; set; }
        public DefaultValue[] DefaultValuesNoise { get; set; }
        public DefaultValue[] DefaultValuesAutoFit { get; set; }
    }

    public class ConstantRemTrimmer : RemTrimmer
    {
        public DefaultValue DefaultValue { get; set; }
    }

    public class DefaultValue
    {
        [XmlText]
        public string Value { get; set; }

        /// <summary>
        /// When set on a lone default, RemFeatureHelper restores the value from the snapshot
        /// instead of applying Value.
        /// </summary>
        [XmlAttribute("IsCurrentValue")]
        public bool IsCurrentValue { get; set; }
    }
}
