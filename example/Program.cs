using System;
using System.ComponentModel.Composition.Hosting;
using Galmeria.Phoenix.BusinessLogic;
using Galmeria.Phoenix.BusinessLogic.EventBroker;
using Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager;
using Galmeria.Phoenix.BusinessLogic.SessionStorage;

// The host's part: compose the REM manager with the stand-ins, add two demo sessions, run the four jobs.
var container = new CompositionContainer(Demo.CreateCatalog());
Demo.AddSession(container, "Session1", "A");
Demo.AddSession(container, "Session2", "B");

// The manager is resolved by the contract name "Implementation", as the tests also do.
var manager = container.GetExportedValue<IRealEarMeasurementManager>("Implementation");
var storage = container.GetExportedValue<ISessionStorage>();
var connections = container.GetExportedValue<IMediumConnectionStorage>();
// The cast to the concrete broker is needed to read the recorded Notifications.
var eventBroker = (FittingEngineEventBroker)container.GetExportedValue<IFittingEngineEventBroker>();

Print("Before", "Session1", "Session2");
manager.Activate("Session1");
Print("Activate(Session1)", "Session1");
manager.SetDefaultRemSettings("Session1", ProgramSlot.Active, RealEarMeasurementDefaultSetting.Noise);
Print("SetDefaultRemSettings(Session1, Active, Noise)", "Session1");
manager.Deactivate("Session1");
Print("Deactivate(Session1)", "Session1");
// Session1 is the source. Session2's right side is type B, so after the copy it shows as not
// connected.
manager.RestoreSessionData("Session1", "Session2");
Print("RestoreSessionData(Session1, Session2)", "Session2");

void Print(string step, params string[] sessionIds)
{
    Console.WriteLine("== " + step);
    foreach (var sessionId in sessionIds)
    {
        var session = storage.GetSessionForRead(sessionId);
        // The result is ignored; a session without a medium connection would fail on the next
        // lines. Both demo sessions have one.
        connections.TryFindMediumConnectionForRead(sessionId, out var connection);
        Console.WriteLine(sessionId + " (SessionId " + session.SessionId + ")");
        foreach (var side in connection.ConnectionState.StrictSides())
        {
            Console.WriteLine("  " + side + ": " + string.Join(" ", session.InstrumentSelection.Value(side).InstrumentKey.Properties) + ", " + connection.ConnectionState.Value(side).ConnectionStatus);
        }

        foreach (var trimmer in session.HISystemConfiguration.Trimmers)
        {
            Console.WriteLine("  " + trimmer.Locator + " = " + trimmer.Value);
        }
    }

    eventBroker.Notifications.ForEach(notification => Console.WriteLine("  event: " + notification));
    // Clearing here makes each step print only its own events.
    eventBroker.Notifications.Clear();
}
