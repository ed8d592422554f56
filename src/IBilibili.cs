/*
 * Adapts a Bilibili comment source to the CommentIPlugin interface by reporting fixed capability
 * flags and forwarding each request to static Bilibili helpers. The helpers receive the shared
 * cookie container and timeout on every call, and receive the login flag only when comments are
 * fetched. Changing the account or password clears the login flag. Most operations catch every
 * exception and return a fallback value: an empty string, an empty document, a message or null.
 */
using System;
using System.Threading.Tasks;
using System.Xml;
using System.Net;
using System.Diagnostics;
using System.Reflection;
using System.Drawing;

namespace bilibili
{
    public class IBilibili : CommentPlugin.CommentIPlugin
    {
        public string viewName { get { return "bilibili"; } }
        public string fileTag { get { return "bili"; } }
        public string siteURL { get { return "http://www.Bilibili.tv/"; } }
        public string siteName { get { return "嗶哩嗶哩"; } }
        public bool canAppend { get { return false; } }
        public bool canLimit { get { return false; } }
        /// <summary>
        /// The capability flags say that login and a captcha are required for logging in, fetching
        /// and posting, but not for movie info.
        /// </summary>
        public bool needLogin { get { return true; } }
        public bool needCaptcha { get { return true; } }
        public bool needCaptcha_Get { get { return true; } }
        public bool needCaptcha_Post { get { return true; } }
        public bool needCaptcha_MovieInfo { get { return false; } }

        private bool _isAppend = false;
        public bool isAppend
        {
            get { return _isAppend; }
            set { _isAppend = value; }
        }

        private int _limit = 1000;
        public int limit
        {
            get { return _limit; }
            set { _limit = value; }
        }

        private double _timeout = 10000;
        public double timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        private int _interval = 500;
        /// <summary>
        /// ng reads and writes _interval, which starts at 500.
        /// </summary>
        public int ng
        {
            get { return _interval; }
            set { _interval = value; }
        }

        private double _num1 = 0;
        public double num1
        {
            get { return _num1; }
            set { _num1 = value; }
        }

        private double _num2 = 0;
        public double num2
        {
            get { return _num2; }
            set { _num2 = value; }
        }

        /// <summary>
        /// The same container instance is passed to login, captcha, comment fetch and comment post,
        /// so assigning a new one affects all later calls.
        /// </summary>
        private CookieContainer _container = new CookieContainer();
        public CookieContainer container
        {
            get { return _container; }
            set { _container = value; }
        }

        private bool _isLogin = false;
        public bool isLogin
        {
            get { return _isLogin; }
            set { _isLogin = value; }
        }

        private string _account = "";
        public string account
        {
            set
            {
                // isLogin is cleared only when the value actually changes, so assigning the same
                // account again keeps the current login state.
                if (_account != value)
                {
                    isLogin = false;
                }
                _account = value;
            }
            get { return _account; }
        }

        private string _password = "";
        public string password
        {
            set
            {
                if (_password != value)
                {
                    isLogin = false;
                }
                _password = value;
            }
            get { return _password; }
        }

        public string MovieURL(string MovieId)
        {
            return Bilibili.GetMovieURL(MovieId);
        }

        public string TagURL(string TagName)
        {
            return Bilibili.GetTagURL(TagName);
        }

        public string SearchURL(string Keyword)
        {
            return Bilibili.GetSearchURL(Keyword);
        }

        /// <summary>
        /// Uses the current account and password, and code defaults to null. This method does not
        /// set isLogin itself.
        /// </summary>
        public async Task<string> LoginAsync(String code = null)
        {
            return await Bilibili.LoginAsync(account, password, code, container, timeout);
        }

        public async Task<string> GetCommentAsync(String MovieId, int Limit)
        {
            try
            {
                // Any exception becomes an empty string, so callers cannot tell a failed fetch
                // from an empty result.
                return await Bilibili.GetCommentAsync(MovieId, container, timeout, isLogin);
            }
            catch
            {
                return "";
            }
        }

        public async Task<string> PostCommentAsync(String MovieId, String comment, String mail, long vpos)
        {
            try
            {
                // The helper takes vpos before mail and comment, which differs from this method's
                // parameter order.
                await Bilibili.PostCommentAsync(MovieId, vpos, mail, comment, container, timeout);
            }
            catch
            {
                return "投稿できませんでした。";
            }
            // An empty string means success, while any exception returns the fixed message above.
            return "";
        }

        public async Task<XmlDocument> GetMovieInfoAsync(String MovieId)
        {
            try
            {
                XmlDocument dmSource = await Bilibili.GetMovieInfoAsync(MovieId, timeout);
                // The raw movie info is converted into the plugin's format, and any failure in
                // either step yields an empty XmlDocument.
                return Bilibili.ConvertMovieInfoXml(dmSource);
            }
            catch
            {
                return new XmlDocument();
            }
        }

        public async Task<string> CheckUpdateAsync()
        {
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            int lVer = int.Parse(version.FileVersion.Replace(".", ""));
            return lVer.ToString();
        }

        public async Task<Bitmap> GetCaptchaAsync()
        {
            try
            {
                // Returns null on any failure, so callers must check the result before showing the
                // image.
                return await Bilibili.GetCaptchaAsync(container, timeout);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Always returns null.
        /// </summary>
        public async Task<string> DebugAsync(string arg)
        {
            //do nothing
            return null;
        }
    }
}
