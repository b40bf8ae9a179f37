using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using Galmeria.Phoenix.BusinessLogic;
using Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager;
using Galmeria.Phoenix.BusinessLogic.SessionStorage;
using Galmeria.Phoenix.BusinessLogic.TrimmerEngine;

/// <summary>
/// The host's part: the catalog that composes the component with the stand-ins, and the demo sessions.
/// </summary>
public static class Demo
{
    /// <summary>
    /// The catalog joins two assemblies, the one that defines IRealEarMeasurementManager and the
    /// one that defines MediumConnectionStorage. The tests filter this same catalog when they hand
    /// in their own host part.
    /// </summary>
    public static AggregateCatalog CreateCatalog()
    {
        return new AggregateCatalog(new AssemblyCatalog(typeof(IRealEarMeasurementManager).Assembly), new AssemblyCatalog(typeof(MediumConnectionStorage).Assembly));
    }

    /// <summary>
    /// Stores a demo session and its medium connection, both sides connected.
    /// </summary>
    public static void AddSession(CompositionContainer container, string sessionId, string rightInstrumentType)
    {
        // For an id that has no session yet, the transaction starts without one. So Session is set
        // whole rather than edited, and nothing is stored until Commit.
        using (var transaction = container.GetExportedValue<ISessionStorage>().GetSessionForWrite(sessionId))
        {
            transaction.Session = CreateSession(sessionId, rightInstrumentType);
            transaction.Commit();
        }

        ((MediumConnectionStorage)container.GetExportedValue<IMediumConnectionStorage>()).Add(new MediumConnectionSession
        {
            SessionId = sessionId,
            MediumConnectionId = "Medium-" + sessionId,
            ConnectionState = new Sideable<InstrumentConnectionState>
            {
                Left = new InstrumentConnectionState { ConnectionStatus = InstrumentConnectionStatus.Connected, CommunicationPort = "COM1" },
                Right = new InstrumentConnectionState { ConnectionStatus = InstrumentConnectionStatus.Connected, CommunicationPort = "COM2" }
            }
        });
    }

    /// <summary>
    /// Two fitted sides (the left of type A), two user programs with the first one active, and their trimmers.
    /// </summary>
    public static SessionData CreateSession(string sessionId, string rightInstrumentType)
    {
        // Each side gets one FeedbackManager trimmer with no program, plus NoiseReduction and
        // Microphone for each of the two programs: 2 × (1 + 2 × 2) = 10 trimmers.
        var trimmers = new List<Trimmer>();
        foreach (var side in new[] { StrictSide.Left, StrictSide.Right })
        {
            // The first value is the current one and the rest are the possible values. The tests
            // expect Activate to turn this "On" to "Off".
            trimmers.Add(CreateTrimmer(side, null, "FeedbackManager", "Mode", "On", "On", "Off"));
            foreach (var program in new[] { ProgramSlot.Program1, ProgramSlot.Program2 })
            {
                // The current value is "Mild". The tests expect the Noise default to pick
                // "Strong".
                trimmers.Add(CreateTrimmer(side, program, "NoiseReduction", "Strength", "Mild", "Off", "Mild", "Strong"));
                trimmers.Add(CreateTrimmer(side, program, "Microphone", "Mode", "Directional", "Omni", "Directional"));
            }
        }

        // The left side is always type A, so Session1 ("A") has matching sides and Session2 ("B")
        // differs on the right. ActiveProgram Standard1 is the first program setup, which the
        // tests expect ProgramSlot.Active to map to Program1.
        return new SessionData
        {
            SessionId = sessionId,
            HISystemConfiguration = new HISystemConfiguration { Trimmers = trimmers.ToArray() },
            InstrumentSelection = new Sideable<InstrumentSelectionData> { Left = CreateInstrument("A"), Right = CreateInstrument(rightInstrumentType) },
            FittingControlState = new FittingControlState { ActiveProgram = ProgramId.Standard1 }
        };
    }

    /// <summary>
    /// The properties are family, microphone, speaker, in that order. The tests read Properties[0]
    /// as the family.
    /// </summary>
    public static HipcConfiguration CreateInstrumentKey(string instrumentType, string microphone, string speaker)
    {
        return new HipcConfiguration { Properties = new[] { "HIPC.Family." + instrumentType, "HIPC.Microphone." + microphone, "HIPC.Speaker." + speaker } };
    }

    private static InstrumentSelectionData CreateInstrument(string instrumentType)
    {
        // CompletedAutomaticAdaptation is set so the tests can check that Deactivate brings it
        // back after it is cleared.
        return new InstrumentSelectionData
        {
            InstrumentKey = CreateInstrumentKey(instrumentType, "Dual", "Medium"),
            CompletedAutomaticAdaptation = new AutomaticAdaptationInfo(),
            Programs = new ProgramsData { ProgramSetups = new[] { new ProgramSetup { ProgramId = ProgramId.Standard1 }, new ProgramSetup { ProgramId = ProgramId.Standard2 } } }
        };
    }

    /// <summary>
    /// A null program gives a trimmer whose path has no ProgramSlot segment.
    /// </summary>
    private static Trimmer CreateTrimmer(StrictSide side, ProgramSlot? program, string unit, string name, string value, params string[] possibleValues)
    {
        var locator = new HiElementLocator { SystemPart = "HearingInstrument", Side = side, ProgramSlot = program, Unit = unit, Name = name };
        return new Trimmer { Locator = locator, Value = value, PossibleValues = possibleValues };
    }
}
