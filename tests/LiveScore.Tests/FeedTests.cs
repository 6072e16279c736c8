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
        [Fact]
        public async Task FetchReadsTheEngineFeedAndCachesIt()
        {
            using (var engine = new Engine("{'feed':{'events':[{'type':'tennis','id':'tennis-100001','title':'А — Б','status':'live','detail':'2:1'}]}}"))
            {
                FeedSnapshot feed = await engine.Client.FetchAsync(Engine.None);
                Assert.Equal("100001", feed.Matches.Single().Id);
                Assert.True(feed.SourceOk);
                Assert.True(feed.Updated > DateTimeOffset.UtcNow.AddMinutes(-1));
            }
        }
    }
}
