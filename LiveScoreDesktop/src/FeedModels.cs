/*
 * Plain data holders for the feed. They cover a snapshot of matches, published and trial
 * forecasts, strategy statistics, chart series and stream links, plus the row types those lists
 * contain and a few history and detail containers. The only logic is two derived properties.
 * Fields are public and mutable, while every collection field is a readonly reference created
 * empty, so the lists themselves are never null.
 */
using System;
using System.Collections.Generic;

namespace LiveScoreDesktop
{
    public sealed class FeedSnapshot
    {
        /// <summary>
        /// Default to empty strings rather than null.
        /// </summary>
        public string Day = "", ActiveSource = "", SourceWarning = "";
        public DateTimeOffset Updated, TestsUpdated;
        public readonly List<MatchRow> Matches = new List<MatchRow>();
        public readonly List<MatchRow> ForecastBroadcasts = new List<MatchRow>();
        public readonly List<ForecastRow> Forecasts = new List<ForecastRow>();
        internal ForecastDay ForecastDay;
        public readonly List<StrategyRow> Strategies = new List<StrategyRow>();
        public readonly List<ForecastRow> TrialForecasts = new List<ForecastRow>();
        public readonly List<StrategyRow> TrialStrategies = new List<StrategyRow>();
        /// <summary>
        /// Keys compare by ordinal, so lookups are case-sensitive.
        /// </summary>
        public readonly Dictionary<string, int[]> ChartHistory =
            new Dictionary<string, int[]>(StringComparer.Ordinal);
        public bool TestsOk, SourceOk;
        /// <summary>
        /// Ordinal, case-sensitive keys, as for ChartHistory.
        /// </summary>
        public readonly Dictionary<string, string> Streams =
            new Dictionary<string, string>(StringComparer.Ordinal);
    }
    public sealed class MatchRow
    {
        public string Id, Title, League, Score, Status, Periods, SourceUrl, Phase;
        public DateTimeOffset Starts;
    }
    public sealed class ForecastRow
    {
        public string Id, ForecastId, Strategy, Outcome;
        public bool Analysis, Waiting, TestHistory;
        public int StakeLosses;
        public DateTimeOffset ResultAt;
        /// <summary>
        /// Falls back to Id when ForecastId is null or empty.
        /// </summary>
        internal string DisplayId
        {
            get { return string.IsNullOrEmpty(ForecastId) ? Id : ForecastId; }
        }
        public readonly List<ForecastLeg> Legs = new List<ForecastLeg>();
    }
    public sealed class ForecastLeg
    {
        public string Id, Match, League, Label, State;
        public double? Odds;
        public DateTimeOffset Starts;
    }
    public sealed class StrategyRow
    {
        public string Name, Range;
        public int Wins, Losses, Skipped, First, Retry1, Retry2, Progress,
            TodayBest, TodayWins, TodayLosses, TodaySkipped, TodayTotal,
            TodayWaiting, TodayFirst, TodayRetry, RecentWins, RecentPlayed;
        public bool Open, Qualified;
        /// <summary>
        /// Fraction of recent games won, e.g. 3 wins of 4 played gives 0.75. It is -1 when nothing
        /// was played, which keeps it distinct from a real 0 rate.
        /// </summary>
        public double RecentRate { get { return RecentPlayed != 0 ? RecentWins / (double)RecentPlayed : -1; } }
    }
    internal sealed class MatchHistory
    {
        /// <summary>
        /// Stored apart from Rows and not derived from Rows.Count.
        /// </summary>
        public int Total;
        public readonly List<MatchRow> Rows = new List<MatchRow>();
    }
    internal sealed class ForecastHistory
    {
        /// <summary>
        /// Stored apart from Rows and not derived from Rows.Count.
        /// </summary>
        public int Total;
        public readonly List<ForecastRow> Rows = new List<ForecastRow>();
    }
    internal sealed class ForecastDay
    {
        public string Day;
        public readonly List<ForecastRow> Published = new List<ForecastRow>();
        public readonly List<ForecastRow> TestHistory = new List<ForecastRow>();
        public readonly List<StrategyRow> Strategies = new List<StrategyRow>();
    }
    internal sealed class MatchDetails
    {
        public string Score, Periods, Phase;
        public bool Done;
        public readonly List<string> Statistics = new List<string>();
        public readonly List<MatchMarket> Markets = new List<MatchMarket>();
    }
    internal sealed class MatchMarket
    {
        public string Name;
        public readonly List<string> Options = new List<string>();
    }
}
