/*
 * Tests LiveDataClient's feed handling. FetchAsync reads an Engine's feed and saves it, and
 * LoadCached later returns that saved feed when a newer one fails. ParseFeed is also called on
 * inline JSON to check how it maps statuses, drops matches, rejects feeds and builds the source
 * warning.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LiveScoreDesktop;
using Xunit;

namespace LiveScore.Tests
{
    public class FeedTests
    {
        static readonly string Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

        [Fact]
        public async Task FetchReadsTheEngineFeedAndTheCacheKeepsTheLastGoodOne()
        {
            using (var engine = new Engine("{'feed':{'events':[{'type':'tennis','id':'tennis-100001','title':'А — Б','status':'live','detail':'2:1'}],'tests':{'ok':true}}}"))
            {
                FeedSnapshot feed = await engine.Client.FetchAsync(Engine.None);
                // The event id tennis-100001 yields the match Id 100001.
                Assert.Equal("100001", feed.Matches.Single().Id);
                Assert.True(feed.SourceOk && feed.TestsOk);
                Assert.Equal("", feed.SourceWarning);

                engine.Write("{'feed':{'events':'none'}}");
                // An events value that is not a list fails with InvalidDataException.
                await Assert.ThrowsAsync<InvalidDataException>(() => engine.Client.FetchAsync(Engine.None));

                FeedSnapshot cached = engine.Client.LoadCached();
                Assert.Equal("А — Б", cached.Matches.Single().Title);
                // The cached copy keeps its matches, but both health flags are cleared and the
                // warning says saved data is shown.
                Assert.False(cached.SourceOk || cached.TestsOk);
                Assert.Equal("Показаны сохранённые данные. Локальный модуль запускается.", cached.SourceWarning);
            }
        }

        [Fact]
        public void ParseFeedMapsStatusesAndKeepsTheFirstOfRepeatedIds()
        {
            FeedSnapshot feed = LiveDataClient.ParseFeed(Engine.Json("{'updated':" + Now + ",'events':[" +
                "{'type':'tennis','id':'100001','status':'live'},{'type':'tennis','id':'100002','status':'upcoming','stale':true}," +
                "{'type':'tennis','id':'100003','status':'done','stale':true},{'type':'tennis','id':'100004','status':'paused'}," +
                "{'type':'tennis','id':'100001','status':'done'},{'type':'football','id':'100005','status':'live'},{'type':'tennis','id':'x1'}]}"));
            // Live stays live, while upcoming-but-stale and paused become stale. Done wins over
            // stale. The repeated 100001, the football event and the id x1 are dropped.
            Assert.Equal(new[] { "100001:live", "100002:stale", "100003:done", "100004:stale" }, feed.Matches.Select(m => m.Id + ":" + m.Status));
            // A missing title becomes "Матч № " plus the id, and a missing score becomes "—".
            Assert.Equal("Матч № 100001", feed.Matches[0].Title);
            Assert.Equal("—", feed.Matches[0].Score);
        }

        [Theory]
        [InlineData("{'updated':1700000000}", "В ответе сервера нет списка матчей.")]
        [InlineData("{'events':[]}", "Сервер не указал время обновления.")]
        [InlineData("[]", "Ответ сервера не является объектом JSON.")]
        public void ParseFeedRejectsAFeedWithoutEventsOrUpdateTime(string json, string message)
        {
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => LiveDataClient.ParseFeed(Engine.Json(json))).Message);
        }

        [Fact]
        public void ParseFeedWarnsOfStaleTestsAndMatchesOrMissingLeagues()
        {
            // A non-empty unavailable list clears SourceOk and its warning stands alone, even
            // though missingLeagues is also set.
            FeedSnapshot stale = LiveDataClient.ParseFeed(Engine.Json("{'updated':" + Now + ",'events':[],'unavailable':['tennis'],'missingLeagues':2,'tests':{'ok':true,'updated':" + Now + "}}"));
            Assert.Equal("Показаны последние доступные данные матчей.", stale.SourceWarning);
            Assert.False(stale.SourceOk);
            // With tests not ok and leagues missing, both sentences join in one warning, and
            // SourceOk stays true.
            FeedSnapshot leagues = LiveDataClient.ParseFeed(Engine.Json("{'updated':" + Now + ",'events':[],'missingLeagues':2,'tests':{'ok':false,'updated':" + Now + "}}"));
            Assert.Equal("Сервер пока не обновил тесты и анализ. Данные некоторых лиг временно недоступны.", leagues.SourceWarning);
            Assert.True(leagues.SourceOk);
        }
    }
}
