// Stand-in for the host application's session model: the fitting session that the storage keeps,
// with its instrument settings, the fitted instruments and the temporary data of its components.
using System;
using System.Linq;
using Galmeria.Phoenix.BusinessLogic.TrimmerEngine;

namespace Galmeria.Phoenix.BusinessLogic
{
    public enum ProgramSlot
    {
        None,
        Program1,
        Program2,
        Program3,
        Program4,
        All,
        Active,
        CurrentlySelected
    }

    public enum ProgramId
    {
        None,
        Standard1,
        Standard2,
        Standard3,
        Standard4
    }

    public class ProgramSetup
    {
        public ProgramId ProgramId { get; set; }
    }

    public class ProgramsData
    {
        public ProgramSetup[] ProgramSetups { get; set; }
    }

    /// <summary>
    /// The key of an instrument type: a set of properties such as HIPC.Microphone.Dual.
    /// </summary>
    public class HipcConfiguration
    {
        private const string SpeakerPrefix = "HIPC.Speaker.";

        public string[] Properties { get; set; }

        /// <summary>
        /// Same properties, order aside; the speaker is left out, since a removable speaker may differ on one
        /// instrument type.
        /// </summary>
        public bool HipcKeyCompatibleEqualsConsideringRemovableSpeaker(HipcConfiguration other)
        {
            return this.Properties.Where(p => !p.StartsWith(SpeakerPrefix, StringComparison.Ordinal)).ToHashSet()
                .SetEquals(other.Properties.Where(p => !p.StartsWith(SpeakerPrefix, StringComparison.Ordinal)));
        }
    }

    public static class HipcConfigurationExtensions
    {
        public static string Microphone(this HipcConfiguration configuration)
        {
            return configuration?.Properties?.FirstOrDefault(p => p.StartsWith("HIPC.Microphone.", StringComparison.Ordinal));
        }
    }

    public class AutomaticAdaptationInfo
    {
        public AutomaticAdaptationInfo Copy()
        {
            return (AutomaticAdaptationInfo)this.MemberwiseClone();
        }
    }

    public class InstrumentSelectionData
    {
        public HipcConfiguration InstrumentKey { get; set; }
        public AutomaticAdaptationInfo CompletedAutomaticAdaptation { get; set; }
        public ProgramsData Programs { get; set; }

        public InstrumentSelectionData Copy()
        {
            return new InstrumentSelectionData
            {
                InstrumentKey = this.InstrumentKey == null ? null : new HipcConfiguration { Properties = this.InstrumentKey.Properties?.ToArray() },
                CompletedAutomaticAdaptation = this.CompletedAutomaticAdaptation?.Copy(),
                Programs = this.Programs == null ? null : new ProgramsData { ProgramSetups = this.Programs.ProgramSetups?.Select(p => new ProgramSetup { ProgramId = p.ProgramId }).ToArray() }
            };
        }
    }

    public class FittingControlState
    {
        public ProgramId ActiveProgram { get; set; }
    }

    /// <summary>
    /// The instrument settings that the trimmer engine reads and rewrites.
    /// </summary>
    public class HISystemConfiguration
    {
        public Trimmer[] Trimmers { get; set; }

        public HISystemConfiguration Copy()
        {
            return new HISystemConfiguration
            {
                Trimmers = this.Trimmers?.Select(t => new Trimmer { Locator = t.Locator, Value = t.Value, PossibleValues = t.PossibleValues }).ToArray()
            };
        }
    }

    public interface IGenericDataObject
    {
        IGenericDataObject Copy();
    }

    public class GenericDataValue
    {
        public string Name { get; set; }
        public IGenericDataObject Data { get; set; }
    }

    /// <summary>
    /// Data that components keep in a session for as long as it is open.
    /// </summary>
    public class GenericSystemData
    {
        public GenericDataValue[] BinauralValues { get; set; }

        public GenericSystemData Copy()
        {
            return new GenericSystemData
            {
                BinauralValues = this.BinauralValues?.Select(v => new GenericDataValue { Name = v.Name, Data = v.Data?.Copy() }).ToArray()
            };
        }
    }

    /// <summary>
    /// Marks a class whose instances are kept in session data.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SessionDataContractAttribute : Attribute
    {
    }

    public class SessionData
    {
        public string SessionId { get; set; }
        public bool IsSaved { get; set; }
        public HISystemConfiguration HISystemConfiguration { get; set; }
        public Sideable<InstrumentSelectionData> InstrumentSelection { get; set; }
        public GenericSystemData TemporaryData { get; set; }
        public FittingControlState FittingControlState { get; set; }

        /// <summary>
        /// A deep copy: no change to the copy's settings, instruments or temporary data reaches this session.
        /// </summary>
        public SessionData Copy()
        {
            return new SessionData
            {
                SessionId = this.SessionId,
                IsSaved = this.IsSaved,
                HISystemConfiguration = this.HISystemConfiguration?.Copy(),
                InstrumentSelection = this.InstrumentSelection?.Select(i => i.Copy()),
                TemporaryData = this.TemporaryData?.Copy(),
                FittingControlState = this.FittingControlState == null ? null : new FittingControlState { ActiveProgram = this.FittingControlState.ActiveProgram }
            };
        }
    }
}
