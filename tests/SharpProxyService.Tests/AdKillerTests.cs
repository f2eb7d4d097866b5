/*
 * Tests the AD Killer plug-in's Config, reached through an extern alias because the log writer's
 * Config has the same full name. A black-listed URL gets the placeholder page without reaching the
 * origin, unless the white list also matches it. List patterns are matched piece by piece around
 * wildcards. The lists are written with defaults at first start and read back as saved.
 */
extern alias ADKiller;
using System.IO;
using Xunit;
using AdConfig = ADKiller::SharpProxyService.Config;

namespace SharpProxyService.Tests
{
    public class AdKillerTests
    {
        [Fact]
        public void BlockedUrlGetsThePlaceholderAndTheAllowedListWins()
        {
            using (OriginServer Origin = new OriginServer())
            using (ServiceHost Host = new ServiceHost(Dir =>
            {
                File.WriteAllText(Dir + "/black_url_list.txt", "*/ads/*\r\n");
                File.WriteAllText(Dir + "/white_url_list.txt", "*/ads/allowed*\r\n");
            }))
            {
                Assert.EndsWith("[AD]</font></p></body></html>", Host.Request("GET " + Origin.Url + "/ads/x HTTP/1.1\r\n\r\n"));
                // The blocked request never reached the origin. Of the three requests, only the
                // allowed one and the news one arrive, hence the count of 2.
                Assert.True(Origin.Requests.IsEmpty);
                Assert.EndsWith("origin says hello", Host.Request("GET " + Origin.Url + "/ads/allowed HTTP/1.1\r\n\r\n"));
                Assert.EndsWith("origin says hello", Host.Request("GET " + Origin.Url + "/news HTTP/1.1\r\n\r\n"));
                Assert.Equal(2, Origin.Requests.Count);
            }
        }

        [Theory]
        [InlineData("*/ads/*", "http://site.test/ads/banner.gif", "*/ads/*")]
        [InlineData("*/ads/*", "http://site.test/news/ads.html", null)]
        [InlineData("http://site.test/*", "http://site.test/x", "http://site.test/*")]
        [InlineData("http://site.test/*", "https://other.test/http://site.test/", null)]
        [InlineData("http://site.test/a", "http://site.test/abc", "http://site.test/a")]
        public void PatternPiecesMatchInOrderWithWildcards(string Pattern, string Url, string Matched)
        {
            AdConfig C = new AdConfig(null);
            // A non-matching line comes first, so the method must return the line that matched,
            // not just the first line.
            C.BlackList = "*/nothing/*\r\n" + Pattern + "\r\n";
            C.WhiteList = Pattern + "\r\n";
            Assert.Equal(Matched, C.WhatLineIsMatchBlackList(Url));
            Assert.Equal(Matched, C.WhatLineIsMatchWhiteList(Url));
        }

        [Fact]
        public void ListsAreWrittenAtFirstStartAndReadBack()
        {
            string Dir = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            AdConfig First = new AdConfig(Dir);
            First.LoadOrSetDefaults();
            Assert.StartsWith("*/ad/*\r\n*/ads/*\r\n", File.ReadAllText(Dir + "/black_url_list.txt"));
            First.WhiteList = "*/a/*\r\n\r\nc\r\n";
            First.Save();
            AdConfig Again = new AdConfig(Dir);
            Again.LoadOrSetDefaults();
            // The empty line in the saved white list is dropped when it is read back.
            Assert.Equal("*/a/*\r\nc\r\n", Again.WhiteList);
            Assert.Equal(First.BlackList, Again.BlackList);
            Directory.Delete(Dir, true);
        }
    }
}
