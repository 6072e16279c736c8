/*
 * Tests EventTarget, the link from a forecast leg to its broadcast page, together with the feed
 * parts behind forecasts and strategies. One test fetches a feed from an Engine and checks that
 * the local server serves the broadcast page only with the Bearer token. The other tests call
 * EventTarget.From, Page and Snapshot directly, and LiveDataClient.ParseFeed on feeds built
 * inline. Page is checked for its fallback address, its parameter order and number formatting
 * under a comma-decimal culture.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using LiveScoreDesktop;
using Xunit;

namespace LiveScore.Tests
{
    public class BroadcastTests
    {
        /// <summary>
        /// The current Unix time goes into each feed's updated field.
        /// </summary>
        static readonly string Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

        /// <summary>
        /// Builds a feed with one active test named Альфа, stakeLosses 2 and the given legs, and
        /// returns its only forecast row.
        /// </summary>
        static ForecastRow Forecast(string legs)
        {
            return LiveDataClient.ParseFeed(Engine.Json("{'updated':" + Now + ",'events':[],'tests':{'activeTests':[{'name':'Альфа','forecastId':'F-1','outcome':'win','stakeLosses':2,'legs':" + legs + "}]}}")).Forecasts.Single();
        }

        [Fact]
        public async Task BroadcastPageOfAForecastLegNeedsTheEngineToken()
        {
            using (var engine = new Engine("{'feed':{'events':[],'today':{'day':'2026-12-15','forecasts':[{'name':'Альфа','legs':[{'id':'100001','match':'Иванов А. — Петров Б.','league':'Лига Про','odds':1.85}]}]}}}"))
            using (var http = new HttpClient())
            {
                FeedSnapshot feed = await engine.Client.FetchAsync(Engine.None);
                ForecastRow forecast = feed.ForecastDay.Published.Single();
                // Page gives a path, which is resolved against the local server address.
                Uri page = new Uri(await engine.Client.LocalAddressAsync(Engine.None), EventTarget.From(forecast, 0).Page());
                // Without a token the page answers 401; with Bearer LocalToken it succeeds and
                // contains the match and strategy.
                Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(page)).StatusCode);
                var request = new HttpRequestMessage(HttpMethod.Get, page);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", engine.Client.LocalToken);
                string text = await (await http.SendAsync(request)).EnsureSuccessStatusCode().Content.ReadAsStringAsync();
                Assert.Contains("Иванов А. — Петров Б.", text);
                Assert.Contains("Стратегия: Альфа", text);
            }
        }

        [Fact]
        public void FromIsNullWithoutAForecastOrALegAtThePositionOrAValidLegId()
        {
            ForecastRow forecast = Forecast("[{'id':'100001','start':1700000000},{'id':'1234'}]");
            // Null forecast, index -1, index 2 past the two legs, and leg 1, whose id has only
            // four digits, all give null.
            Assert.Null(EventTarget.From(null, 0));
            Assert.Null(EventTarget.From(forecast, -1));
            Assert.Null(EventTarget.From(forecast, 2));
            Assert.Null(EventTarget.From(forecast, 1));
            EventTarget target = EventTarget.From(forecast, 0);
            // The target keeps the first leg's id and start and the row's stakeLosses.
            Assert.Equal("100001", target.FirstId);
            Assert.Equal(1700000000, target.Start);
            Assert.Equal(2, target.StakeLosses);
        }

        [Fact]
        public void PageFallsBackForAnInvalidMatchOrAGameOutsideTheList()
        {
            // A four-digit match id or a game outside the list (chess) falls back to the
            // table-tennis start page, while dice is accepted.
            Assert.Equal("/?game=table-tennis", new EventTarget { MatchId = "1234" }.Page());
            Assert.Equal("/?game=table-tennis", new EventTarget { MatchId = "12345", Game = "chess" }.Page());
            // With FirstId "1" the entry parameter carries the Start value 77, not "1".
            Assert.StartsWith("/broadcasts?game=dice&match=12345&strategy=&entry=77&start=77&", new EventTarget { MatchId = "12345", Game = "dice", FirstId = "1", Start = 77 }.Page());
            // Game defaults to table-tennis when unset.
            Assert.StartsWith("/broadcasts?game=table-tennis&match=12345&", new EventTarget { MatchId = "12345" }.Page());
        }

        [Fact]
        public void PageWritesOddsInTheInvariantCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // ru-RU writes 1.85 as "1,85"; the page must still contain odds=1.85.
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("ru-RU");
            try
            {
                string page = new EventTarget { MatchId = "12345", Odds = 1.85, Match = "А & Б", Analysis = true }.Page();
                // The title is percent-encoded as UTF-8 with the space as %20 and & as %26, so it
                // cannot split the query.
                Assert.Contains("&title=%D0%90%20%26%20%D0%91&", page);
                Assert.Contains("&matchStart=&odds=1.85&outcome=&analysis=1&losses=0", page);
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void SnapshotIsOneLegRowOfTheTarget()
        {
            var target = new EventTarget { MatchId = "12345", Strategy = "Альфа", Match = "А — Б", League = "Лига", Label = "П1", Odds = 1.5, Outcome = "win", LegStart = 1700000000, FirstId = "99999" };
            // Snapshot turns the target into a ForecastRow holding one leg built from its fields.
            ForecastRow row = target.Snapshot();
            ForecastLeg leg = row.Legs.Single();
            Assert.Equal(new object[] { "Альфа", "win", "12345", "А — Б", "Лига", "П1", 1.5 }, new object[] { row.Strategy, row.Outcome, leg.Id, leg.Match, leg.League, leg.Label, leg.Odds });
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000), leg.Starts);
            // With no LegStart the leg's Starts is the default DateTimeOffset, not the Unix epoch.
            Assert.Equal(default(DateTimeOffset), new EventTarget { MatchId = "12345" }.Snapshot().Legs[0].Starts);
        }

        [Fact]
        public void ParseFeedReadsStrategiesTrialAndChartCounts()
        {
            FeedSnapshot feed = LiveDataClient.ParseFeed(Engine.Json("{'updated':" + Now + ",'events':[]," +
                "'tests':{'byStrategy':{'Альфа':{'wins':12,'losses':4,'recentSample':{'wins':7,'played':10}},'Бета':{'wins':-3}}," +
                "'daily':{'Альфа':{'wins':9,'first':2,'retry1':1,'retry2':1},'Бета':{'wins':1,'waiting':2}}," +
                "'chartHistory':{'2026-12-13':[3,1,2,9],'2026-12-14':[5,2],'2026-12-15':[1,-1,0]}}," +
                "'today':{'strategies':{'Альфа':{'wins':3,'losses':1}},'test':{'strategies':{'Гамма':{'qualificationWins':7,'qualificationLosses':3}}}}}"));
            StrategyRow alpha = feed.Strategies[0], beta = feed.Strategies[1];
            // Альфа's Wins and Losses (12, 4) come from byStrategy. Its TodayWins and TodayLosses
            // (3, 1) come from today.strategies, not the daily wins of 9. TodayRetry is retry1 +
            // retry2 = 1 + 1 = 2.
            Assert.Equal(new[] { 12, 4, 3, 1, 2, 2 }, new[] { alpha.Wins, alpha.Losses, alpha.TodayWins, alpha.TodayLosses, alpha.TodayFirst, alpha.TodayRetry });
            // RecentRate is recentSample wins over played: 7 / 10 = 0.7.
            Assert.Equal(0.7, alpha.RecentRate);
            // Бета's negative wins become 0. Having no today entry, it takes TodayWins 1 from
            // daily, and waiting 2 as well.
            Assert.Equal(new[] { 0, 1, 2 }, new[] { beta.Wins, beta.TodayWins, beta.TodayWaiting });
            // Without a recentSample the rate is -1.
            Assert.Equal(-1, beta.RecentRate);
            // Гамма's RecentPlayed is its qualification wins plus losses: 7 + 3 = 10.
            Assert.Equal(10, feed.TrialStrategies.Single().RecentPlayed);
            // Each day keeps three counts and a negative count becomes 0. So [3,1,2,9] gives 3,1,2
            // and [1,-1,0] gives 1,0,0, while the day with only two counts is dropped.
            Assert.Equal(new[] { "2026-12-13", "2026-12-15" }, feed.ChartHistory.Keys);
            Assert.Equal(new[] { 3, 1, 2, 1, 0, 0 }, feed.ChartHistory.Values.SelectMany(counts => counts));
        }
    }
}
