// Stand-in for the host application's event broker: it keeps each notification, in order, as one line of text
// with its arguments, for the host to read.
using System.Collections.Generic;
using System.Linq;
using Galmeria.Phoenix.BusinessLogic.TrimmerEngine;
using Galmeria.Phoenix.Composition;

namespace Galmeria.Phoenix.BusinessLogic.EventBroker
{
    public class ChangedResponseCurve
    {
        public CurveType CurveType { get; set; }
        public ProgramSlot[] Programs { get; set; }
    }

    public interface IFittingEngineEventBroker
    {
        void InstrumentSettingsRequerySuggested(string sessionId);
        void SessionDataCopied(string sourceSessionId, string destinationSessionId);
        void RemSessionRestored(string sourceSessionId, string destinationSessionId, bool instrumentsUpdated);
        void RemSettingsRestored(string sessionId);
        void RemDeactivated(string sessionId, bool instrumentsUpdated);
        void TrimmerChanged(string sessionId, string[] trimmers);
        void ResponseChanged(string sessionId, Sideable<ChangedResponseCurve[]> curves);
    }

    [Export(typeof(IFittingEngineEventBroker), IsSingleton = true)]
    public class FittingEngineEventBroker : IFittingEngineEventBroker
    {
        public List<string> Notifications { get; } = new List<string>();

        public void InstrumentSettingsRequerySuggested(string sessionId)
        {
            this.Notifications.Add("InstrumentSettingsRequerySuggested " + sessionId);
        }

        public void SessionDataCopied(string sourceSessionId, string destinationSessionId)
        {
            this.Notifications.Add("SessionDataCopied " + sourceSessionId + " " + destinationSessionId);
        }

        public void RemSessionRestored(string sourceSessionId, string destinationSessionId, bool instrumentsUpdated)
        {
            this.Notifications.Add("RemSessionRestored " + sourceSessionId + " " + destinationSessionId + " " + instrumentsUpdated);
        }

        public void RemSettingsRestored(string sessionId)
        {
            this.Notifications.Add("RemSettingsRestored " + sessionId);
        }

        public void RemDeactivated(string sessionId, bool instrumentsUpdated)
        {
            this.Notifications.Add("RemDeactivated " + sessionId + " " + instrumentsUpdated);
        }

        public void TrimmerChanged(string sessionId, string[] trimmers)
        {
            this.Notifications.Add("TrimmerChanged " + sessionId + " " + string.Join(" ", trimmers));
        }

        /// <summary>
        /// Written as, e.g., "ResponseChanged s1 Left:Gain[Program1] Right:Gain[Program1]".
        /// </summary>
        public void ResponseChanged(string sessionId, Sideable<ChangedResponseCurve[]> curves)
        {
            var sides = curves.StrictSides().Select(side => side + ":" + string.Join(",", curves.Value(side).Select(c => c.CurveType + "[" + string.Join(",", c.Programs) + "]")));
            this.Notifications.Add("ResponseChanged " + sessionId + " " + string.Join(" ", sides));
        }
    }
}
