/*
 * Tests the history reads of LiveDataClient against one Engine source built by Source. The source
 * holds 25 finished matches plus two odd entries, five forecasts alternating Альфа and Бета, and
 * two days, one of which names a different day inside it. The tests check match paging and its
 * total, filtering forecasts by strategy, and how a chosen day is returned or refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using LiveScoreDesktop;
using Xunit;

namespace LiveScore.Tests
{
    public class HistoryTests
    {
        static string Source()
        {
            string matches = string.Join(",", Enumerable.Range(1, 25).Select(i => "{'league':'Архив','game':{'id':'" + (200000 + i) + "','opponent1':{'fullName':'Игрок " + i + "'},'opponent2':{'fullName':'Соперник " + i + "'},'isFinished':true,'scores':{'fullScore':'3:1','periodScores':[{'scoreOpp1':11,'scoreOpp2':8}]}}}"));
            string forecasts = string.Join(",", Enumerable.Range(1, 5).Select(i => "{'name':'" + (i % 2 == 0 ? "Бета" : "Альфа") + "','legs':[{'id':'" + (300000 + i) + "'}]}"));
            // The entry with id abc and the one whose isFinished is the string 'true' test how
            // malformed rows are counted and shown.
            return "{'feed':{'events':[]},'history':{'matches':[" + matches + ",{'game':{'id':'abc'}},{'game':{'id':'200099','isFinished':'true'}}],'forecasts':[" + forecasts + "]," +
                "'days':{'2026-12-14':{'forecasts':[" + forecasts + "],'testHistory':[{'name':'Альфа','testHistory':true,'legs':[{'id':'300009'}]},{'name':'Бета','legs':[{'id':'300010'}]}],'strategies':{'Альфа':{'wins':4,'losses':1}}}," +
                "'2026-12-13':{'day':'2026-12-12','forecasts':[]}}}}";
        }

        [Fact]
        public async Task MatchHistoryPagesByTwentyWithTheTotal()
        {
            using (var engine = new Engine(Source()))
            {
                MatchHistory page = await engine.Client.ReadMatchHistoryAsync(2, Engine.None);
                // Total counts all 27 entries, yet page 2 holds six rows: 200021–200025 and
                // 200099, without the abc entry.
                Assert.Equal(27, page.Total);
                Assert.Equal(6, page.Rows.Count);
                MatchRow first = page.Rows[0];
                Assert.Equal(new[] { "200021", "Игрок 21 — Соперник 21", "Архив", "3:1", "11:8", "done" }, new[] { first.Id, first.Title, first.League, first.Score, first.Periods, first.Status });
                // isFinished given as a string does not count as finished, so 200099 shows as
                // stale.
                Assert.Equal("200099:stale", page.Rows[5].Id + ":" + page.Rows[5].Status);
            }
        }

        [Fact]
        public async Task ForecastHistoryFiltersByStrategy()
        {
            using (var engine = new Engine(Source()))
            {
                ForecastHistory beta = await engine.Client.ReadHistoryAsync(1, "Бета", Engine.None);
                // Бета is the name at i = 2 and 4, giving 2.
                Assert.Equal(2, beta.Total);
                Assert.All(beta.Rows, row => Assert.Equal("Бета", row.Strategy));
                // A null strategy means no filter, so all five forecasts count.
                Assert.Equal(5, (await engine.Client.ReadHistoryAsync(1, null, Engine.None)).Total);
            }
        }

        [Fact]
        public async Task ForecastDayIsTheChosenDayOrAnError()
        {
            using (var engine = new Engine(Source()))
            {
                ForecastDay day = await engine.Client.ReadForecastDayAsync(new DateTime(2026, 12, 14), Engine.None);
                Assert.Equal("2026-12-14", day.Day);
                Assert.Equal(5, day.Published.Count);
                // Only the entry flagged testHistory lands in TestHistory.
                Assert.Equal("300009", day.TestHistory.Single().Legs[0].Id);
                Assert.Equal(4, day.Strategies.Single().TodayWins);
                // The day whose entry names another day raises InvalidDataException, and a day
                // absent from days raises HttpRequestException.
                await Assert.ThrowsAsync<InvalidDataException>(() => engine.Client.ReadForecastDayAsync(new DateTime(2026, 12, 13), Engine.None));
                await Assert.ThrowsAsync<HttpRequestException>(() => engine.Client.ReadForecastDayAsync(new DateTime(2026, 12, 1), Engine.None));
            }
        }
    }
}
