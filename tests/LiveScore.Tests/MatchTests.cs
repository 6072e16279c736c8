/*
 * Tests ReadMatchDetailsAsync and SaveStreamAsync against one Engine source. In that source match
 * 100001 has only a score entry and 100002 only a match entry, so each card shows which fields
 * come from which entry. The tests also check how periods, statistics and market options are
 * formatted and filtered, the limit on id length, and that a saved stream appears in the next
 * feed.
 */
using System.IO;
using System.Threading.Tasks;
using LiveScoreDesktop;
using Xunit;

namespace LiveScore.Tests
{
    public class MatchTests
    {
        const string Source = "{'feed':{'events':[]},'scores':{'100001':{'detail':'3:1','status':'done','periods':[[11,7],[9,11],[5]]}}," +
            "'matches':{'100002':{'status':'2-я партия','stats':[['5','Подачи','3'],['2','Ошибки']]," +
            "'parts':[{'name':'Исход','groups':[{'name':'Победа','values':[{'name':'П1','odds':1.5},{'name':'П2','odds':2.45,'line':'-1.5','closed':true},{'name':'','odds':3}]}]}," +
            "{'name':'Пустой','groups':[{'name':'Тотал','values':[{'name':'Б','odds':0}]}]}]}}}";

        [Fact]
        public async Task MatchCardFillsEachPartFromTheEndpointThatAnswers()
        {
            using (var engine = new Engine(Source))
            {
                MatchDetails scoreOnly = await engine.Client.ReadMatchDetailsAsync("100001", Engine.None);
                Assert.Equal("3:1", scoreOnly.Score);
                Assert.True(scoreOnly.Done);
                // The one-number period [5] is dropped and the rest are joined with " · ".
                Assert.Equal("11:7 · 9:11", scoreOnly.Periods);
                // With no match entry, Phase is "" and there are no markets.
                Assert.Equal("", scoreOnly.Phase);
                Assert.Empty(scoreOnly.Markets);

                MatchDetails matchOnly = await engine.Client.ReadMatchDetailsAsync("100002", Engine.None);
                Assert.Equal("", matchOnly.Score);
                Assert.Equal("2-я партия", matchOnly.Phase);
                // Only three-cell statistic rows are kept, so ['2','Ошибки'] is dropped.
                Assert.Equal(new[] { "5   ·   Подачи   ·   3" }, matchOnly.Statistics);
                MatchMarket market = Assert.Single(matchOnly.Markets);
                // The option with an empty name is left out. The line is added after the name,
                // closed adds "(закрыт)", and odds are written with a decimal comma. The part
                // whose only odds are 0 gives no market.
                Assert.Equal(new[] { "Победа · П1 · 1,50", "Победа · П2 -1.5 · 2,45 (закрыт)" }, market.Options);
            }
        }

        [Fact]
        public async Task MatchCardIsNullForAnIdOutsideFiveToFifteenDigits()
        {
            using (var engine = new Engine(Source))
                Assert.Null(await engine.Client.ReadMatchDetailsAsync("1234567890123456", Engine.None));
        }

        [Fact]
        public async Task SavedStreamShowsInTheNextFeedAndARefusedOneRaises()
        {
            using (var engine = new Engine(Source))
            {
                await engine.Client.SaveStreamAsync("100001", "https://tv.example/live/100001", Engine.None);
                // The https link is saved, while the http one is refused with IOException and
                // never shows in the feed.
                await Assert.ThrowsAsync<IOException>(() => engine.Client.SaveStreamAsync("100002", "http://tv.example/live/100002", Engine.None));
                FeedSnapshot feed = await engine.Client.FetchAsync(Engine.None);
                Assert.Equal("https://tv.example/live/100001", feed.Streams["100001"]);
                Assert.False(feed.Streams.ContainsKey("100002"));
            }
        }
    }
}
