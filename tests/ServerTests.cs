/*
 * Runs BilibiliServer inside the test process and routes IBilibili's web requests to it, then
 * drives captcha login, refused logins, reading and posting comments, movie info, a member-only
 * video and an unknown one through CommentIPlugin. ServerFixture is built once for the class and
 * shared by every test, so the server's logins, password counters and posted comments carry over
 * between tests. WebRequest.DefaultWebProxy is process-wide, so a test that changes it must
 * restore it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml;
using bilibili;
using CommentPlugin;
using Xunit;

namespace tests
{
    // bilibili.tv の代役(stubs/BilibiliServer)をこのプロセスで起こし、プロキシ設定でそこへ向ける
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, read back through Server.Port; site.xml is
        /// loaded from the working directory, and the constructor also runs openssl and cert-sync,
        /// so both must be installed.
        /// </summary>
        public readonly BilibiliServer.BilibiliServer Server = new BilibiliServer.BilibiliServer(0, "site.xml");

        public ServerFixture()
        {
            // Plain HTTP requests reach the server as a proxy and HTTPS ones as CONNECT tunnels,
            // which it answers with its own secure.bilibili.tv certificate.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Server.Port);
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    // サーバーに繋ぐジョブのテスト(ビューアと同じく CommentIPlugin として呼ぶ)
    public class ServerTests : IClassFixture<ServerFixture>
    {
        private readonly BilibiliServer.BilibiliServer server;

        public ServerTests(ServerFixture fixture)
        {
            server = fixture.Server;
        }

        // 認証画像を取り、そのコードを(人が画像から読むように)代役から読んでログインする。ビューアと同じく結果で isLogin を決める
        private async Task<string> LoginAsync(CommentIPlugin plugin, string password, bool rightCode = true, string account = "taro")
        {
            plugin.account = account;
            plugin.password = password;
            Assert.NotNull(await plugin.GetCaptchaAsync());
            // The captcha response sets the sid cookie for .bilibili.tv, and its value keys the
            // code on the server; it must be read before LoginAsync, because the server discards
            // the code on the first login attempt.
            string code = server.Captcha(plugin.container.GetCookies(new Uri("https://secure.bilibili.tv/"))["sid"].Value);
            // Appending X gives a five-letter code, which never equals the four-letter one drawn.
            string result = await plugin.LoginAsync(rightCode ? code : code + "X");
            plugin.isLogin = result == null;
            return result;
        }

        private static XmlNodeList Chats(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.GetElementsByTagName("chat");
        }

        [Fact]
        public async Task CaptchaThenLogin()
        {
            CommentIPlugin plugin = new IBilibili();
            Assert.Null(await LoginAsync(plugin, "nico-nico"));
            Assert.NotNull(plugin.container.GetCookies(new Uri("http://www.bilibili.tv/"))["SESSDATA"]);
            // The % + and & in this password would be mangled by the server's form parsing unless
            // the plugin URL-encodes the field.
            Assert.Null(await LoginAsync(new IBilibili(), "50%+&more", true, "hanako"));
        }

        [Fact]
        public async Task LoginRefusals()
        {
            CommentIPlugin plugin = new IBilibili();
            // The server starts each account at 5 tries left and lowers it per wrong password, so
            // 4 and 3 hold only while no other test sends a wrong password for taro.
            Assert.Equal("パスワードが違います。 剩余次数4", await LoginAsync(plugin, "wrong"));
            Assert.Equal("パスワードが違います。 剩余次数3", await LoginAsync(plugin, "wrong"));
            Assert.Equal("なんか間違ってます。", await LoginAsync(plugin, "nico-nico", false));

            // Starting and stopping a listener yields a local port with nothing behind it, so the
            // connection is refused.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            closed.Stop();
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)closed.LocalEndpoint).Port);
            try
            {
                Assert.Null(await plugin.GetCaptchaAsync());
                Assert.Equal("接続できませんでした。", await plugin.LoginAsync("ABCD"));
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        [Fact]
        public async Task ReadComments()
        {
            XmlNodeList chats = Chats(await new IBilibili().GetCommentAsync("100", 1000));
            Assert.Equal("こんにちは", chats[0].InnerText);
            Assert.Equal("150", chats[0].Attributes["vpos"].Value);
            Assert.Equal("", chats[0].Attributes["mail"].Value);
            Assert.Equal("1338523200", chats[0].Attributes["date"].Value);
            Assert.Equal("ue big #0000ff", chats[1].Attributes["mail"].Value);
            Assert.Equal("a1b2c3d4", chats[1].Attributes["user_id"].Value);
            Assert.Equal("shita small #ff0000", chats[2].Attributes["mail"].Value);
        }

        [Fact]
        public async Task PostCommentOnlyWhenLoggedIn()
        {
            CommentIPlugin plugin = new IBilibili();
            // The failed post must not be stored, which is checked after the successful one below.
            Assert.Equal("投稿できませんでした。", await plugin.PostCommentAsync("100", "ログイン前", "", 500));
            Assert.Null(await LoginAsync(plugin, "nico-nico"));
            Assert.Equal("投稿できませんでした。", await plugin.PostCommentAsync("999", "ない動画", "", 500));
            // & and + check that the message survives the plugin's encoding and the server's
            // HtmlDecode; the colour word red comes back as #ff0000.
            Assert.Equal("", await plugin.PostCommentAsync("100", "弾幕 AT&T 1+1", "ue big red", 115));

            string xml = await plugin.GetCommentAsync("100", 1000);
            Assert.DoesNotContain("ログイン前", xml);
            // Earlier posts stay on the shared server, so the new comment is found by its text
            // rather than its position; user_id is the logged-in account the server writes into
            // the entry.
            foreach (XmlNode chat in Chats(xml))
            {
                if (chat.InnerText == "弾幕 AT&T 1+1")
                {
                    Assert.Equal("115", chat.Attributes["vpos"].Value);
                    Assert.Equal("ue big #ff0000", chat.Attributes["mail"].Value);
                    Assert.Equal("taro", chat.Attributes["user_id"].Value);
                    return;
                }
            }
            Assert.Fail("posted comment not found");
        }

        [Fact]
        public async Task MovieInfo()
        {
            XmlElement movie = (await new IBilibili().GetMovieInfoAsync("100")).DocumentElement;
            Assert.Equal("【初音ミク】テストの歌", movie["title"].InnerText);
            Assert.Equal("2012-06-01 12:00", movie["created_at"].InnerText);
            Assert.Equal("12345", movie["total_view_cnt"].InnerText);
            Assert.Equal("太郎P", movie["user_nickname"].InnerText);
            Assert.Equal("http://i0.hdslb.com/video/sample.jpg", movie["img_small_url"].InnerText);
            Assert.Equal("http://space.bilibili.tv/2001", movie["user_page"].InnerText);
            Assert.Equal("初投稿です。<br/>よろしくお願いします。", movie["author_comment"].InnerText);
            XmlNodeList tags = movie.GetElementsByTagName("tag");
            Assert.Equal(2, tags.Count);
            Assert.Equal("初音ミク", tags[1].InnerText);
        }

        [Fact]
        public async Task MemberOnlyVideoNeedsLoginForScrapedCid()
        {
            CommentIPlugin plugin = new IBilibili();
            // The view API answers -403 for a member-only video whether or not the caller is
            // logged in, so its cid can only come from the video page, which embeds it only for a
            // logged-in cookie.
            Assert.Equal("", await plugin.GetCommentAsync("200", 1000));
            Assert.Null(await LoginAsync(plugin, "nico-nico"));
            Assert.Equal("ログインしたね", Chats(await plugin.GetCommentAsync("200", 1000))[0].InnerText);
        }

        [Fact]
        public async Task UnknownVideo()
        {
            CommentIPlugin plugin = new IBilibili();
            // An unknown video gives an empty comment string and a movie document with empty
            // fields rather than an error.
            Assert.Equal("", await plugin.GetCommentAsync("999", 1000));
            XmlElement movie = (await plugin.GetMovieInfoAsync("999")).DocumentElement;
            Assert.Equal("", movie["title"].InnerText);
            Assert.Equal("", movie["created_at"].InnerText);
        }
    }
}
