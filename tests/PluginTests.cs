/*
 * Checks IBilibili through CommentIPlugin without any network traffic: the page URLs it builds,
 * its fixed name and capability flags, how changing the account or password drops the login flag,
 * and the version string CheckUpdateAsync reports.
 */
using System.Threading.Tasks;
using bilibili;
using CommentPlugin;
using Xunit;

namespace tests
{
    // サーバーに繋がずに済むジョブのテスト(ビューアと同じく CommentIPlugin として呼ぶ)
    public class PluginTests
    {
        /// <summary>
        /// xUnit makes a new class instance for each test, so every Fact gets its own IBilibili and
        /// login state does not carry between them.
        /// </summary>
        private readonly CommentIPlugin plugin = new IBilibili();

        [Fact]
        public void PageURLs()
        {
            Assert.Equal("http://www.bilibili.tv/video/av123/", plugin.MovieURL("123"));
            // The keyword is expected unescaped in the URL, and SearchURL differs from TagURL only
            // by the trailing formsubmit parameter.
            Assert.Equal("http://www.bilibili.tv/search?keyword=ボカロ&orderby=", plugin.TagURL("ボカロ"));
            Assert.Equal("http://www.bilibili.tv/search?keyword=初音&orderby=&formsubmit=", plugin.SearchURL("初音"));
        }

        [Fact]
        public void SiteDescriptionAndAccountChangeClearsLogin()
        {
            Assert.Equal("bilibili", plugin.viewName);
            Assert.Equal("bili", plugin.fileTag);
            Assert.Equal("http://www.Bilibili.tv/", plugin.siteURL);
            Assert.Equal("嗶哩嗶哩", plugin.siteName);
            Assert.False(plugin.canAppend || plugin.canLimit || plugin.needCaptcha_MovieInfo);
            Assert.True(plugin.needLogin && plugin.needCaptcha && plugin.needCaptcha_Get && plugin.needCaptcha_Post);

            // Setting the same account again keeps isLogin true; a different account or a new
            // password resets it to false.
            plugin.account = "taro";
            plugin.isLogin = true;
            plugin.account = "taro";
            Assert.True(plugin.isLogin);
            plugin.account = "hanako";
            Assert.False(plugin.isLogin);
            plugin.isLogin = true;
            plugin.password = "secret";
            Assert.False(plugin.isLogin);
        }

        [Fact]
        public async Task CheckUpdateGivesFileVersionDigits()
        {
            Assert.Equal("1000", await plugin.CheckUpdateAsync());
        }
    }
}
