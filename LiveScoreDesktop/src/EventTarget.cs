/*
 * Describes one leg of a forecast row as a navigation target. From copies the leg and some
 * row-level values into public fields, Page turns those fields into an escaped relative URL with a
 * query string, and Snapshot rebuilds a one-leg forecast row from them. Unix-second timestamps
 * connect the DateTimeOffset values on the legs with the numeric query parameters.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Web.Security;

namespace LiveScoreDesktop
{
    internal sealed class EventTarget
    {
        /// <summary>
        /// From never fills Game, GameTitle, Number, SelectionTarget or ForecastId, so they stay
        /// null unless they are assigned afterwards.
        /// </summary>
        public string Game, GameTitle, MatchId, FirstId, Strategy, Match, League, Label, Outcome;
        public string Number, SelectionTarget, ForecastId;
        /// <summary>
        /// Both values are Unix seconds: Start comes from the row's first leg and LegStart from the
        /// chosen leg.
        /// </summary>
        public long Start, LegStart;
        public int Index, StakeLosses;
        public double? Odds;
        public bool Analysis;
        /// <summary>
        /// Returns null if the row is null, the position is out of range, or the chosen leg is null
        /// or fails ValidId. For example, position 2 of a three-leg row gives Index 2, but FirstId
        /// and Start still come from Legs[0].
        /// </summary>
        public static EventTarget From(ForecastRow forecast, int position)
        {
            if (forecast == null || position < 0 || position >= forecast.Legs.Count) return null;
            var first = forecast.Legs[0];
            var leg = forecast.Legs[position];
            if (leg == null || !ValidId(leg.Id)) return null;
            return new EventTarget
            {
                MatchId = leg.Id,
                FirstId = first.Id,
                Strategy = forecast.Strategy,
                Start = first.Starts.ToUnixTimeSeconds(),
                Match = leg.Match,
                League = leg.League,
                Label = leg.Label,
                Index = position,
                Odds = leg.Odds,
                Outcome = forecast.Outcome,
                Analysis = forecast.Analysis,
                LegStart = leg.Starts.ToUnixTimeSeconds(),
                StakeLosses = forecast.StakeLosses
            };
        }
        internal static bool ValidId(string id)
        {
            // Accepts 5 to 15 ASCII digits only, so "12345" passes while "1234", "12a45" and
            // non-ASCII digits fail.
            return id != null && id.Length >= 5 && id.Length <= 15 && id.All(c => c >= '0' && c <= '9');
        }
        /// <summary>
        /// Null becomes an empty value, and the value is percent-encoded so characters such as
        /// '&amp;' or '=' in a match title cannot split the query.
        /// </summary>
        static string Field(string name, string value) { return name + "=" + Uri.EscapeDataString(value ?? ""); }
        public string Page()
        {
            // Because && binds tighter than ||, this falls back to the table-tennis page when the
            // match id is invalid, or when Game is non-empty and not one of the listed games. An
            // empty Game counts as table-tennis.
            if (!ValidId(MatchId) || !String.IsNullOrEmpty(Game) && Game != "table-tennis" && Game != "table-tennis-sets" && Game != "mortal" && Game != "mortal11" && Game != "indian-poker" && Game != "fifa" && Game != "cyber-hockey" && Game != "dice") return "/?game=table-tennis";
            // entry falls back to Start when FirstId is invalid, and matchStart is empty unless
            // LegStart is positive. Numbers use the invariant culture, so Odds 1.85 is always
            // written as "1.85" whatever the locale, and Analysis is written as 1 or 0.
            return "/broadcasts?" + String.Join("&", new[]{
                Field("game", String.IsNullOrEmpty(Game) ? "table-tennis" : Game),
                Field("match", MatchId),
                Field("strategy", Strategy),
                Field("entry", ValidId(FirstId) ? FirstId : Start.ToString(CultureInfo.InvariantCulture)),
                Field("start", Start.ToString(CultureInfo.InvariantCulture)),
                Field("index", Index.ToString(CultureInfo.InvariantCulture)),
                Field("title", Match),
                Field("league", League),
                Field("label", Label),
                Field("number", Number),
                Field("target", SelectionTarget),
                Field("forecastId", ForecastId),
                Field("matchStart", LegStart > 0 ? LegStart.ToString(CultureInfo.InvariantCulture) : ""),
                Field("odds", Odds.HasValue ? Odds.Value.ToString(CultureInfo.InvariantCulture) : ""),
                Field("outcome", Outcome),
                Field("analysis", Analysis ? "1" : "0"),
                Field("losses", StakeLosses.ToString(CultureInfo.InvariantCulture))
            });
        }
        /// <summary>
        /// Only this leg is rebuilt, so From(Snapshot(), 0) gives FirstId equal to MatchId and
        /// Start equal to LegStart. A LegStart of 0 or less becomes the default DateTimeOffset.
        /// </summary>
        public ForecastRow Snapshot()
        {
            var row = new ForecastRow { Strategy = Strategy, Outcome = Outcome, Analysis = Analysis, StakeLosses = StakeLosses };
            row.Legs.Add(new ForecastLeg
            {
                Id = MatchId,
                Match = Match,
                League = League,
                Label = Label,
                Odds = Odds,
                Starts = LegStart > 0 ? DateTimeOffset.FromUnixTimeSeconds(LegStart) : default(DateTimeOffset)
            });
            return row;
        }
    }
}
