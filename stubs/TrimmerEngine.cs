// Stand-in for the host application's fitting engine: a plain trimmer engine over the trimmers that a
// session's HISystemConfiguration holds. A trimmer is found by its path, e.g.
// SystemPart=HearingInstrument\Side=Left\ProgramSlot=Program1\Unit=U\Name=N.
using System;
using System.Collections.Generic;
using System.Linq;
using Galmeria.Phoenix.Composition;

namespace Galmeria.Phoenix.BusinessLogic.TrimmerEngine
{
    public class HiElementLocator
    {
        public string SystemPart { get; set; }
        public StrictSide? Side { get; set; }
        public ProgramSlot? ProgramSlot { get; set; }
        public string Unit { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// The trimmer's path, without the Side or ProgramSlot segment when it has none.
        /// </summary>
        public override string ToString()
        {
            return "SystemPart=" + this.SystemPart + (this.Side == null ? string.Empty : @"\Side=" + this.Side) +
                (this.ProgramSlot == null ? string.Empty : @"\ProgramSlot=" + this.ProgramSlot) + @"\Unit=" + this.Unit + @"\Name=" + this.Name;
        }
    }

    public class Trimmer
    {
        public HiElementLocator Locator { get; set; }
        public string Value { get; set; }
        public string[] PossibleValues { get; set; }
    }

    public class TrimmerAction
    {
        public HiElementLocator Locator { get; set; }
        public string Value { get; set; }
    }

    public class TrimmerParameter
    {
        public TrimmerParameter(SessionData sessionData)
        {
            this.SessionData = sessionData;
        }

        public SessionData SessionData { get; }
    }

    public enum CurveType
    {
        Gain
    }

    public class ResponseCurveScope
    {
        public CurveType CurveType { get; set; }
        public ProgramSlot Program { get; set; }
    }

    public class TrimmerActionResult
    {
        public HISystemConfiguration HISystemConfiguration { get; set; }
        public HiElementLocator[] ModifiedTrimmers { get; set; }
        public Sideable<ResponseCurveScope[]> ModifiedCurves { get; set; }
    }

    public interface ITrimmerEngine
    {
        HiElementLocator[] QueryTrimmerLocator(TrimmerParameter parameter, string[] queries);
        Trimmer[] GetTrimmers(TrimmerParameter parameter, HiElementLocator[] locators);
        TrimmerActionResult Execute(TrimmerParameter parameter, TrimmerAction[] actions);
    }

    [Export(typeof(ITrimmerEngine), IsSingleton = true)]
    internal class TrimmerEngine : ITrimmerEngine
    {
        /// <summary>
        /// The locators whose path has the query's segments in order, each equal or "*";
        /// ProgramSlot=CurrentlySelected matches every program slot.
        /// </summary>
        public HiElementLocator[] QueryTrimmerLocator(TrimmerParameter parameter, string[] queries)
        {
            return Trimmers(parameter).Select(t => t.Locator).Where(l => queries.Any(q => Matches(q, l.ToString()))).ToArray();
        }

        public Trimmer[] GetTrimmers(TrimmerParameter parameter, HiElementLocator[] locators)
        {
            var paths = locators.Select(l => l.ToString()).ToList();
            return Trimmers(parameter).Where(t => paths.Contains(t.Locator.ToString())).ToArray();
        }

        /// <summary>
        /// Sets, on a copy of the settings, each value that the trimmer supports and does not hold yet; a changed
        /// trimmer with a side and a program changes that side's gain curve in that program.
        /// </summary>
        public TrimmerActionResult Execute(TrimmerParameter parameter, TrimmerAction[] actions)
        {
            var configuration = parameter.SessionData.HISystemConfiguration.Copy();
            var modified = new List<HiElementLocator>();
            var curves = new Sideable<ResponseCurveScope[]>();
            foreach (var action in actions)
            {
                var trimmer = configuration.Trimmers.FirstOrDefault(t => t.Locator.ToString() == action.Locator.ToString());
                if (trimmer == null || !trimmer.PossibleValues.Contains(action.Value) || trimmer.Value == action.Value)
                {
                    continue;
                }

                trimmer.Value = action.Value;
                modified.Add(trimmer.Locator);
                if (trimmer.Locator.Side is StrictSide side && trimmer.Locator.ProgramSlot is ProgramSlot program)
                {
                    var scope = new ResponseCurveScope { CurveType = CurveType.Gain, Program = program };
                    curves.Assign(side, (curves.Value(side) ?? Array.Empty<ResponseCurveScope>()).Append(scope).ToArray());
                }
            }

            return new TrimmerActionResult { HISystemConfiguration = configuration, ModifiedTrimmers = modified.ToArray(), ModifiedCurves = curves };
        }

        private static Trimmer[] Trimmers(TrimmerParameter parameter)
        {
            return parameter.SessionData.HISystemConfiguration?.Trimmers ?? Array.Empty<Trimmer>();
        }

        private static bool Matches(string query, string path)
        {
            var querySegments = query.Split('\\');
            var pathSegments = path.Split('\\');
            return querySegments.Length == pathSegments.Length && querySegments.Zip(pathSegments, MatchesSegment).All(matches => matches);
        }

        private static bool MatchesSegment(string querySegment, string pathSegment)
        {
            var name = querySegment.Substring(0, querySegment.IndexOf('=') + 1);
            var value = querySegment.Substring(name.Length);
            return querySegment == pathSegment || (pathSegment.StartsWith(name, StringComparison.Ordinal) && (value == "*" || querySegment == @"ProgramSlot=CurrentlySelected"));
        }
    }
}
