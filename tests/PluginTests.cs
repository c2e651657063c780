using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml;
using CommentPlugin;
using Xunit;

namespace acfun.Tests
{
    // The AcFun stand-in on a free loopback port, over a data folder written here, as the plug-in's proxy.
    public class AcfunStandIn
    {
        /// <summary>
        /// As an xUnit class fixture, this runs once for all tests in PluginTests. Main is not
        /// awaited and loops forever. Its listener.Start runs before its first await, so the port
        /// is already listening when the proxy is set.
        /// </summary>
        public AcfunStandIn()
        {
            var data = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(data, "videos"));
            Directory.CreateDirectory(Path.Combine(data, "comments"));
            void Write(string name, string text) => File.WriteAllText(Path.Combine(data, name), text);
            // The expected values in MovieInfoBecomesAMovieDocument come from this record: creator
            // id 42 gives the user_page link, and the two tags come back in order.
            Write("videos/1.json", "{\"name\":\"Song\",\"desc\":\"About it\",\"previewurl\":\"http://img/1.jpg\",\"viewernum\":1234,"
                + "\"createtime\":1400000000000,\"creator\":{\"id\":42,\"name\":\"uploader\"},\"tags\":[\"music\",\"live\"],\"commentId\":\"c1\"}");
            // The fields of "c" are read as time, colour, mode, size, user and date. In
            // CommentsBecomeAPacketOfChats, 1.5 becomes vpos 150, 1400000100123 becomes date
            // 1400000100, 16711680 becomes #ff0000, mode 5 becomes ue, mode 4 becomes shita, size
            // 18 becomes small and size 37 becomes big. White, mode 1 and size 25 add nothing to
            // mail. The last message, itself JSON text, is absent from the expected chats.
            Write("comments/c1.json", "[{\"c\":\"1.5,16777215,1,25,u1,1400000100123\",\"m\":\"plain\"},"
                + "{\"c\":\"3,16711680,5,18,u2,1400000200\",\"m\":\"red small top\"},"
                + "{\"c\":\"4.25,16777215,4,37,u3,1400000300\",\"m\":\"big bottom\"},"
                + "{\"c\":\"4.5,255,1,25,u7,1400000350\",\"m\":\"blue\"},"
                + "{\"c\":\"5,16777215,1,25,u4,1400000400\",\"m\":\"{\\\"a\\\":1}\"}]");
            Write("videos/2.json", "{\"name\":\"Raw\",\"commentId\":\"c2\"}");
            Write("comments/c2.json", "[{\"c\":\"x,16777215,1,25,u5,1400000500\",\"m\":\"no time\"},"
                + "{\"c\":\"2,16777215,1,25,u6,1400000600\",\"m\":\"cle\u0001a\tn\"}]");
            // This video has no commentId, so GetCommentAsync is expected to give an empty string.
            Write("videos/3.json", "{\"name\":\"No comments\"}");
            Write("accounts", "sample secret\n");
            var port = FreePort();
            _ = AcfunServer.Program.Main(new[] { port.ToString(), data });
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
        }

        /// <summary>
        /// Port 0 makes the system pick a free port. The listener is stopped at once, so the port
        /// has nothing listening on it when returned.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    public class PluginTests : IClassFixture<AcfunStandIn>
    {
        /// <summary>
        /// xUnit builds a new PluginTests for each test, so every test gets a fresh plug-in with
        /// its own account and password.
        /// </summary>
        readonly CommentIPlugin plugin = new IBilibili();

        /// <summary>
        /// Flattens each chat into "vpos user_id date mail|text", so a whole packet can be compared
        /// as one string array.
        /// </summary>
        async Task<string[]> ChatsAsync(string MovieId)
        {
            var packet = new XmlDocument();
            packet.LoadXml(await plugin.GetCommentAsync(MovieId, plugin.limit));
            return packet.SelectNodes("/packet/chat").Cast<XmlElement>()
                .Select(c => $"{c.GetAttribute("vpos")} {c.GetAttribute("user_id")} {c.GetAttribute("date")} {c.GetAttribute("mail")}|{c.InnerText}")
                .ToArray();
        }

        [Fact]
        public async Task CommentsBecomeAPacketOfChats()
        {
            Assert.Equal(new[]
            {
                "150 u1 1400000100 |plain",
                "300 u2 1400000200 ue small #ff0000|red small top",
                "425 u3 1400000300 shita big |big bottom",
                "450 u7 1400000350 #0000ff|blue",
            }, await ChatsAsync("1"));
        }

        [Fact]
        public async Task MovieInfoBecomesAMovieDocument()
        {
            var movie = (await plugin.GetMovieInfoAsync("1")).DocumentElement;
            Assert.Equal("Song", movie["title"].InnerText);
            Assert.Equal("About it", movie["author_comment"].InnerText);
            Assert.Equal("1234", movie["total_view_cnt"].InnerText);
            Assert.Equal(new DateTime(2014, 5, 14, 1, 53, 20).ToString(), movie["add_date"].InnerText);
            Assert.Equal("uploader", movie["user_nickname"].InnerText);
            Assert.Equal("http://www.acfun.tv/u/42.aspx#area=post-history", movie["user_page"].InnerText);
            Assert.Equal(new[] { "music", "live" }, movie.SelectNodes("tag").Cast<XmlNode>().Select(t => t.InnerText));
        }

        [Fact]
        public async Task LoginAcceptsOnlyTheStoredPair()
        {
            plugin.account = "sample";
            plugin.password = "secret";
            Assert.Null(await plugin.LoginAsync());
            plugin.password = "wrong";
            Assert.Equal("なんか間違ってます。", await plugin.LoginAsync());
        }

        [Fact]
        public async Task UpdateCheckGivesTheFileVersionAsANumber()
        {
            var version = FileVersionInfo.GetVersionInfo(typeof(IBilibili).Assembly.Location).FileVersion;
            Assert.Equal(version.Replace(".", ""), await plugin.CheckUpdateAsync());
        }

        [Fact]
        public void LinksPointAtAcfunPages()
        {
            Assert.Equal("http://www.acfun.tv/v/ac123", plugin.MovieURL("123"));
            Assert.Equal("http://www.acfun.tv/search.aspx#query=music", plugin.TagURL("music"));
            Assert.Equal("http://www.acfun.tv/search.aspx#query=piano", plugin.SearchURL("piano"));
        }

        [Fact]
        public async Task UnknownVideoOrNoCommentIdGivesNothing()
        {
            Assert.Equal("", await plugin.GetCommentAsync("9", plugin.limit));
            Assert.Null((await plugin.GetMovieInfoAsync("9")).DocumentElement);
            Assert.Equal("", await plugin.GetCommentAsync("3", plugin.limit));
        }

        [Fact]
        public async Task ControlCharactersAreDroppedAndCommentsWithNoTimeSkipped()
        {
            Assert.Equal(new[] { "200 u6 1400000600 |clean" }, await ChatsAsync("2"));
        }

        [Fact]
        public async Task UnreachableLoginServerGivesItsOwnMessage()
        {
            var proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + AcfunStandIn.FreePort());
            try
            {
                Assert.Equal("接続できませんでした。", await plugin.LoginAsync());
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }
    }
}
