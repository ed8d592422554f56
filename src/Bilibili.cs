/*
 * Wraps HTTP access to the video site: it builds page and search URLs, logs in with a captcha,
 * looks up a video's cid, downloads that cid's comment XML and converts it to a <packet>/<chat>
 * document, and posts comments. Requests are built in PostReturnStringDataAsync,
 * GetReturnStringDataAsync, MovieHTMLDownload or GetCaptchaImageAsync, and all but the last hand
 * their HttpWebRequest to GetTextStringAsync to read the reply as text. The caller's
 * CookieContainer is the only session state: cookies set by the captcha and login replies stay in
 * it and go out with later requests that receive the same container. Fetching comments asks the
 * view API for the cid first and scrapes the video page only when that yields nothing and isLogin
 * is true. Posting turns nico-style mail commands into mode, size and color values through
 * ConvertnicoAttribute.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Collections.Generic;

namespace bilibili
{
    public static class Bilibili
    {
        /// <summary>
        /// Base for the search URLs and the login form's gourl field, and sent as the Referer when
        /// the video page is downloaded.
        /// </summary>
        private const string bilibili_url = "http://www.bilibili.tv/";
        /// <summary>
        /// View API endpoint; GetMovieInfoAsync appends its query string after a '?'.
        /// </summary>
        private const string bilibili_api_url = "http://api.bilibili.tv/view";
        private const string https_bilibili_url = "https://secure.bilibili.tv/";
        /// <summary>
        /// Login endpoint. LoginAsync posts to it and also sends it as the Referer, and the captcha
        /// request uses it as the Referer too.
        /// </summary>
        private const string https_bilibili_login_url = "https://secure.bilibili.tv/login";
        /// <summary>
        /// Video page prefix. With MovieId "123", GetMovieURL gives .../video/av123/ and
        /// MovieHTMLDownload requests .../video/av123/index_1.html.
        /// </summary>
        private const string bilibili_movie_url = "http://www.bilibili.tv/video/av";
        /// <summary>
        /// The comment XML for a video is fetched from this base plus the cid plus ".xml".
        /// </summary>
        private const string bilibili_comment_url = "http://comment.bilibili.tv/";
        private const string bilibili_dmpost_url = "http://interface.bilibili.tv/dmpost";
        /// <summary>
        /// Sent as the User-Agent on every request built in this class.
        /// </summary>
        private const string UserAgent = "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.1; WOW64; Trident/6.0)";

        /// <summary>
        /// ムービーページのURLを指定したムービーIDから取得する
        /// </summary>
        /// <param name="MovieId">ビリビリ動画のムービーID</param>
        /// <returns>ムービーページのURL</returns>
        public static string GetMovieURL(string MovieId)
        {
            return bilibili_movie_url + MovieId + "/";
        }

        /// <summary>
        /// タグによる検索のURLを返す
        /// </summary>
        /// <param name="TagName">検索したいタグ</param>
        /// <returns>検索URL</returns>
        public static string GetTagURL(string TagName)
        {
            // The tag goes into the query unencoded. This URL differs from GetSearchURL only in
            // lacking the formsubmit parameter.
            return bilibili_url + "search?keyword=" + TagName + "&orderby=";
        }

        /// <summary>
        /// キーワードによる検索のURLを返す
        /// </summary>
        /// <param name="Keyword">検索したいキーワード</param>
        /// <returns>検索URL</returns>
        public static string GetSearchURL(string Keyword)
        {
            return bilibili_url + "search?keyword=" + Keyword + "&orderby=&formsubmit=";
        }

        /// <summary>
        /// ビリビリ動画へログインするためのAPI
        /// </summary>
        /// <param name="Account">bilibiliに登録したメールアドレスやユーザーID</param>
        /// <param name="Password">bilibiliに登録したパスワード</param>
        /// <param name="Code">画像認証コード</param>
        /// <param name="cc">認証情報を保存したCookieコンテナ</param>
        /// <param name="TimeOut">接続タイムアウト</param>
        /// <returns>ログイン結果。成功すればnull, 失敗したらなにかエラーメッセージ</returns>
        public static async Task<string> LoginAsync(string Account, string Password, string Code, CookieContainer cc, double TimeOut)
        {
            try
            {
                // The form body is built by hand. Only the account and password pass through
                // UrlEncode, so Code is sent exactly as given.
                string postdata = "act=login";
                postdata += "&gourl=" + bilibili_url;
                postdata += "&keeptime=604800";                                 // ログインを記憶する 7日間
                postdata += "&userid=" + WebUtility.UrlEncode(Account);         // ログインユーザID
                postdata += "&pwd=" + WebUtility.UrlEncode(Password);           // ログインパスワード
                postdata += "&vdcode=" + Code;                                  // 認証コード
                postdata += "&keeptime=2592000";                                // ログインを記憶する 30日間

                // isStringResult is false, so the reply body comes back. cc collects any cookies
                // the login reply sets, which keeps the session for later calls that get the same
                // container.
                string res = await PostReturnStringDataAsync(https_bilibili_login_url, postdata, TimeOut, false, cc, https_bilibili_login_url);
                // Success is judged only by the marker text in the reply body. The method returns
                // null on success and a message string otherwise.
                if (res.Contains("成功登录"))           // 成功
                {
                    return null;
                }
                else                                    // 失敗
                {
                    string s = "なんか間違ってます。";
                    try
                    {
                        // If the failure page holds the counter text followed by digits, that
                        // matched text is appended to the password message. Otherwise the generic
                        // message stays.
                        Match m = Regex.Match(res, "剩余次数[0-9]+");              // パスワード中違い時
                        if (m.Success == true)
                        {
                            s = "パスワードが違います。 " + m.Value;
                        }
                    }
                    catch
                    {
                    }
                    return s;
                }
            }
            catch
            {
                // Any exception from building the body, sending the request or reading the reply
                // becomes this message instead of propagating. This includes timeouts and the
                // WebException that GetResponse raises for error statuses.
                return "接続できませんでした。";
            }
        }

        /// <summary>
        /// ビリビリ動画のコメントを取得する
        /// </summary>
        /// <param name="MovieId">ビリビリ動画のムービーID</param>
        /// <param name="cc">ログイン情報の保存されたCookieContainer</param>
        /// <param name="TimeOut"></param>
        /// <param name="isLogin"></param>
        /// <returns>なにかXML文字列</returns>
        public static async Task<string> GetCommentAsync(string MovieId, CookieContainer cc, double TimeOut, bool isLogin)
        {
            // The view API is tried first. The page scrape runs only when the API gives an empty
            // or whitespace cid and isLogin is true, and it sends cc so the page is fetched with
            // the session.
            string cid = await GetCidAsync(MovieId, TimeOut);
            if ((string.IsNullOrWhiteSpace(cid)) && (isLogin))
            {
                cid = await GetCidforScrapAsync(MovieId, cc, TimeOut);
            }
            // コメントが入ってるXMLファイルのURL
            string CommentURL = bilibili_comment_url + cid + ".xml";

            // 無効な文字を除外してXMLコードに変換する
            string res = await GetReturnStringDataAsync(CommentURL, cc, TimeOut, null);
            // Control characters other than newline are stripped before parsing so LoadXml does
            // not reject them. Network and parse failures here are not caught and reach the
            // caller.
            XmlDocument xdoc = new XmlDocument();
            xdoc.LoadXml(RemoveInvalidChar(res));

            // GetElementsByTagName searches the whole document, so <d> elements at any depth are
            // collected.
            XmlNodeList datas = xdoc.GetElementsByTagName("d");         // タグ<d>を取得する
            if (datas.Count > 0)                                        // タグ<d>一覧を見つけた場合
            {
                return ConvertNico(datas);                              // によによ動画表記に変換
            }
            else
            {
                // When there are no <d> elements, an empty string is returned instead of an empty
                // <packet> document.
                return "";
            }
        }

        /// <summary>
        /// APIから取得した動画情報からcidを取得する
        /// </summary>
        /// <param name="MovieId">ビリビリ動画のムービーID</param>
        /// <param name="TimeOut">タイムアウト時間</param>
        /// <returns>ビリビリ動画のcid</returns>
        public static async Task<string> GetCidAsync(string MovieId, double TimeOut)
        {
            // GetMovieInfoAsync swallows its own failures and returns an empty document, so a
            // failed request shows up below as a missing <cid>.
            XmlDocument doc = await GetMovieInfoAsync(MovieId, TimeOut);

            try
            {
                // Only the first <cid> is used. In an empty document cids[0] is null, InnerText
                // then throws, and the catch turns that into an empty string.
                XmlNodeList cids = doc.GetElementsByTagName("cid");
                return cids[0].InnerText;
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// BiliBiliのリストページのXMLを取得するためのAPI
        /// </summary>
        /// <param name="MovieId">BiliBiliの動画ID</param>
        /// <param name="TimeOut">タイムアウト時間(ミリ秒)</param>
        /// <returns>なにかXMLの文字列</returns>
        public static async Task<XmlDocument> GetMovieInfoAsync(string MovieId, double TimeOut)
        {
            string Key = "YOUR_APP_KEY";
            XmlDocument xdoc = new XmlDocument();
            // Although the variable is named postdata, these fields become a GET query string.
            // page is fixed at 1, and type=xml requests the XML reply that LoadXml parses below.
            string postdata = "id=" + MovieId;
            postdata += "&page=1";
            postdata += "&appkey=" + Key;
            postdata += "&type=xml";
            try
            {
                string res = await GetReturnStringDataAsync(bilibili_api_url + "?" + postdata, null, TimeOut, null);
                // Control characters are stripped first and then bare ampersands are escaped
                // before parsing. Any failure leaves xdoc empty, and callers detect that through
                // the absence of elements.
                xdoc.LoadXml(ConvertAmpersand(RemoveInvalidChar(res)));
            }
            catch
            {
            }
            return xdoc;
        }

        /// <summary>
        /// biliBiliの動画情報を整形してどっかで読み込めるようにするとこ
        /// </summary>
        /// <param name="doc">biliBiliにリクエストして得たXMLドキュメント</param>
        /// <returns></returns>
        public static XmlDocument ConvertMovieInfoXml(XmlDocument doc)
        {
            // Builds a flat <movie> document. Each child is filled from the first matching element
            // of the API document, and a missing source element gives empty text instead of an
            // exception.
            XmlDocument xdoc = new XmlDocument();
            XmlElement movie = xdoc.CreateElement("movie");
            xdoc.AppendChild(movie);

            // Maps each output element name to its API element name; for example, <created_at>
            // takes the text of the first <add_date>.
            Dictionary<string, string> tmp_dic = new Dictionary<string, string>();
            #region getpram
            tmp_dic.Add("title", "title");//title
            tmp_dic.Add("created_at", "add_date");//投稿日時
            tmp_dic.Add("total_view_cnt", "play");//再生数
            tmp_dic.Add("user_nickname", "author");//投稿者名
            #endregion
            foreach (var dic in tmp_dic)
            {
                XmlElement element = xdoc.CreateElement(dic.Key);
                element.InnerText = GetElementByFirst(doc, dic.Value);
                movie.AppendChild(element);
            }

            //img_small_url
            XmlElement img_small_url = xdoc.CreateElement("img_small_url");//img_small_url
            img_small_url.InnerText = GetElementByFirst(doc, "pic");
            movie.AppendChild(img_small_url);

            //user_page
            XmlElement user_page = xdoc.CreateElement("user_page");//user_page
            // mid is appended to the user space URL. With no <mid> element, the link ends at the
            // slash.
            user_page.InnerText = @"http://space.bilibili.tv/" + GetElementByFirst(doc, "mid");
            movie.AppendChild(user_page);

            //author_commnet
            XmlElement author_comment = xdoc.CreateElement("author_comment");//author_comment
            String ss = GetElementByFirst(doc, "description");
            // Newlines become the text <br/>. Because it is set through InnerText, the saved XML
            // holds it escaped as &lt;br/&gt;.
            ss = ss.Replace("\n", "<br/>");
            author_comment.InnerText = ss;
            movie.AppendChild(author_comment);

            //tagはカンマ区切りなので分割
            String tag_list = GetElementByFirst(doc, "tag");
            // Each comma-separated piece becomes its own <tag>, so "a,b" gives two. An empty tag
            // field still gives one empty <tag>, because Split returns a single empty item.
            foreach (String tag in tag_list.Split(','))
            {
                XmlElement tag_cut = xdoc.CreateElement("tag");//tag
                tag_cut.InnerText = tag;
                movie.AppendChild(tag_cut);
            }
            return xdoc;
        }

        /// <summary>
        /// 最初に見つかった要素のテキストを取得する
        /// </summary>
        /// <param name="xdoc">XmlDocument</param>
        /// <param name="tag_name">タグ名</param>
        /// <returns></returns>
        private static String GetElementByFirst(XmlDocument xdoc, String tag_name)
        {
            // Returns the text of the first element with this name anywhere in the document, or an
            // empty string when there is none, so callers never receive null.
            XmlNodeList tmp = xdoc.GetElementsByTagName(tag_name);
            if (tmp.Count > 0)
            {
                return tmp[0].InnerText;
            }
            return "";
        }

        /// <summary>
        ///  文字列から取得した数値をまとめます
        /// </summary>
        /// <param name="s">数値を取得する文字列</param>
        /// <returns>取得した数値</returns>
        private static string GetCompressString(string s)//文字列から取得した数値をまとめます
        {
            // Keeps only the digits, in order; for example, "p12a" gives "12". ConvertNico does
            // not use it; GetCidforScrap uses it to read page numbers from link text, and a string
            // with no digits gives an empty string.
            string _str = "";
            foreach (char c in s)
            {
                // CompareTo on chars compares code values, so this tests the ASCII range '0' to
                // '9'. Full-width digits fall outside it and are dropped.
                if (0 <= c.CompareTo('0') && c.CompareTo('9') <= 0)
                {
                    _str += c;
                }
            }
            return _str;
        }

        /// <summary>
        /// ノードの値を取得します。
        /// </summary>
        /// <param name="node">ノード</param>
        /// <returns>ノードの値</returns>
        private static string GetNodeValue(XmlNode node)
        {
            // A missing attribute reaches here as a null node. node.Value then throws, and the
            // catch leaves the empty string.
            string _s = "";
            try
            {
                _s = node.Value;
            }
            catch
            {
            }
            return _s;
        }

        /// <summary>
        /// ビリビリ動画へコメントを投稿する
        /// </summary>
        /// <param name="MovieId">ビリビリ動画のムービーID</param>
        /// <param name="Vpos">コメント位置(1/100秒)</param>
        /// <param name="Mail">コマンド(位置、サイズ、色)</param>
        /// <param name="Comment">投稿するコメント</param>
        /// <param name="cc">ログイン情報の保存されたCookieContainer</param>
        /// <param name="TimeOut">接続タイムアウト</param>
        public static async Task PostCommentAsync(string MovieId, long Vpos, string Mail, string Comment, CookieContainer cc, double TimeOut)
        {
            // A missing cid stops the post with a WebException before any request is sent. Only
            // the API lookup is used here, with no scrape fallback.
            string cid = await GetCidAsync(MovieId, TimeOut);
            if (cid.Length == 0)
            {
                throw new WebException("cidが取得できませんでした。");
            }

            // The defaults are mode 1, size 25 and color 16777215, and they remain whenever Mail
            // carries no recognised command.
            bilibiliXmlTag tag = ConvertnicoAttribute(Mail);            // コマンドをビリビリの属性に変換
            string mode = tag.Mode;
            string fontsize = tag.FontSize;
            string color = tag.CommentColor;
            string date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // HtmlEncode runs before UrlEncode, so '<' becomes &lt; and then %26lt%3B in the body.
            string message = WebUtility.UrlEncode(WebUtility.HtmlEncode(Comment));
            // Vpos 150 gives 1.5 seconds. ToString below uses the current culture, so the decimal
            // separator follows that culture.
            double playTime = Vpos / 100d;                              // 1/100秒 → 秒
            Random rnd = new Random();

            // Random.Next excludes its upper bound, so rnd lies in [100000000, 1999999999).
            string postdata = "rnd=" + rnd.Next(100000000, 1999999999).ToString();
            postdata += "&pool=0";
            postdata += "&cid=" + cid;
            postdata += "&mode=" + mode;
            postdata += "&color=" + color;
            postdata += "&message=" + message;
            postdata += "&playTime=" + playTime.ToString();
            postdata += "&fontsize=" + fontsize;
            postdata += "&date=" + date;

            // cc supplies the session cookies, and no Referer is set for this post.
            string res = await PostReturnStringDataAsync(bilibili_dmpost_url, postdata, TimeOut, false, cc, null, "application/x-www-form-urlencoded");
            // A reply starting with '-' is thrown as a WebException carrying the reply text. Any
            // other reply counts as success and is discarded.
            if (res.StartsWith("-"))                                    // 投稿できなかったときは負のエラーコードが返る
            {
                throw new WebException(res);
            }
        }

        /// <summary>
        /// ビリビリXMLのデータをにこ動で読み込めるXMLに変換し、<packet>タグ一覧を表す文字列を返す
        /// </summary>
        /// <param name="datas">ビリビリ動画を表すXMLの「dタグ」一覧</param>
        /// <returns>にこ動で読み込めるXMLの<packet>タグ一覧</returns>
        public static string ConvertNico(XmlNodeList datas)
        {
            // Each usable <d> becomes one <chat> under the <packet> root. A row that fails to
            // parse is skipped, so one bad row does not abort the whole conversion.
            XmlDocument doc = new XmlDocument();
            XmlElement packet = doc.CreateElement("packet");     // <packet>にこ動画一覧タグ
            doc.AppendChild(packet);

            // dataはdタグそのもの
            foreach (XmlNode data in datas)
            {

                // p is a comma list of which indices 0 to 4 and 6 are read. A missing p attribute
                // gives "" through GetAttributeValue, Split turns that into one empty field,
                // TryParse fails and the row is skipped.
                string attr = GetAttributeValue(data.Attributes.GetNamedItem("p"));// [p]属性を取得
                string[] attributes = attr.Split(',');                  // pを分解

                // 「1.5」は「0」系の表し方に変換
                double d;
                if (double.TryParse(attributes[0], out d))
                {
                    // Seconds become hundredths: 1.5 gives Math.Round(150.0) = 150. Math.Round
                    // rounds exact halves to even, and n is reused for the font size once vpos has
                    // been captured.
                    int n = (int)Math.Round(d * 100);
                    string vpos = n.ToString();
                    string mail = "";

                    // Mode 4 maps to shita and mode 5 to ue. Any other value, including 1, adds no
                    // position word.
                    switch (attributes[1])                              // attributes[1]は「1」,「4」,「5」
                    {
                        // コメントの表示位置を変換
                        case "4":
                            {
                                mail += "shita ";
                                break;
                            }
                        case "5":
                            {
                                mail += "ue ";
                                break;
                            }
                    }

                    //　attributes[2]はフォントのサイズ
                    if (int.TryParse(attributes[2], out n))
                    {
                        // Size 25 is the default and adds nothing. 18 gives small and 37 gives
                        // big, which mirrors the sizes ConvertnicoAttribute produces.
                        if (n < 25)
                        {
                            mail += "small ";
                        }
                        else if (n > 25)
                        {
                            mail += "big ";
                        }
                    }
                    else
                    {
                        // A non-numeric size drops the whole comment, not just its size word.
                        continue;
                    }
                    // The default 16777215, which is 0xFFFFFF, is left out of mail. Any other
                    // value becomes #rrggbb; for example, 255 becomes "ff", is padded to "0000ff"
                    // and gives #0000ff.
                    if (attributes[3] != "16777215")             // 初期色は何も表記しない
                    {
                        int dec;
                        if (!int.TryParse(attributes[3], out dec))
                        {
                            continue;
                        }
                        string color = "#" + Convert.ToString(dec, 16).PadLeft(6, '0');      // 数値 → 十六進数　に変換
                        mail += color;
                    }
                    // Index 4 is passed through unchanged as the date and index 6 as user_id;
                    // index 5 is never read.
                    string date = attributes[4];                    // Date Of Time
                    string user_id = attributes[6];

                    XmlElement chat = doc.CreateElement("chat");     // <chat>タグを作成
                    chat.SetAttribute("vpos", vpos);                 // <chat>
                    chat.SetAttribute("date", date);                 // <chat date="1234...">
                    chat.SetAttribute("mail", mail);                 // <chat date="1234..." mail="shita ...">
                    chat.SetAttribute("user_id", user_id);           // <chat date="1234..." mail="shita ..." user_id="xxx">
                    // The comment text is copied as text, so markup-like characters in it are
                    // escaped when the document is saved.
                    chat.InnerText = data.InnerText;                 // <chat date="1234..." mail="shita..." user_id="hoge">comment</chat>
                    packet.AppendChild(chat);                        // <chat...>タグを<packet>タグに挿入
                }
                else
                {
                    continue;
                }
            }
            // The document is serialised through StringWriterExt, so the returned text declares
            // utf-8.
            return GetTextString(doc);                           // 変換したXMLを返す
        }

        /// <summary>
        /// 認証コードの取得(別スレッドでアクセスします)
        /// </summary>
        /// <param name="cc">セッション保持用クラス</param>
        /// <param name="TimeOut">TimeOut</param>
        /// <returns>認証コード画像</returns>
        public static async Task<Bitmap> GetCaptchaAsync(CookieContainer cc, double TimeOut)
        {
            // The random r value makes each captcha URL different. Cookies set by the captcha
            // reply stay in cc, and LoginAsync sends them when it is given the same container.
            return await GetCaptchaImageAsync(https_bilibili_url + "captcha?r=" + new Random(Environment.TickCount).NextDouble().ToString(), cc, TimeOut, https_bilibili_login_url);
        }

        /// <summary>
        /// Stringに書き出すためだけのクラス
        /// </summary>
        private class StringWriterExt : StringWriter
        {
            /// <summary>
            /// StringWriter reports UTF-16 by default, and XmlDocument.Save copies that into the
            /// XML declaration. Overriding Encoding makes the declaration say utf-8 instead.
            /// </summary>
            public override Encoding Encoding
            {
                get
                {
                    return Encoding.UTF8;
                }
            }
        }

        /// <summary>
        /// bilibiliのコメント情報をまとめるクラス
        /// </summary>
        private class bilibiliXmlTag
        {
            /// <summary>
            /// フォントサイズ 標準は25
            /// </summary>
            public string FontSize = "25";

            /// <summary>
            /// モード 上「5」通常「1」下「4」
            /// </summary>
            public string Mode = "1";

            /// <summary>
            /// 色
            /// </summary>
            public string CommentColor = "16777215";
        }

        /// <summary>
        /// 取得したビリビリコメント中の属性を変換する
        /// </summary>
        /// <param name="attr">変換したいタグの属性</param>
        /// <returns>変換した属性</returns>
        private static bilibiliXmlTag ConvertnicoAttribute(string attr)
        {
            // Starts from the defaults and overrides mode, size and color according to substrings
            // of the command text. An empty command or exactly "184" keeps every default.
            bilibiliXmlTag tag = new bilibiliXmlTag();

            if (string.IsNullOrWhiteSpace(attr))
            {
                return tag;
            }
            if (attr == "184")
            {
                return tag;
            }

            //位置指定
            MatchCollection blueMatches = Regex.Matches(attr, "blue");
            // The "ue" count includes the ue inside "blue", so mode 5 is set only when ue occurs
            // more often than blue. For example, "blue" alone keeps mode 1, while "ue blue" counts
            // 2 against 1 and gives 5; these regex counts are case-sensitive, unlike the IndexOf
            // checks.
            if (Regex.Matches(attr, "ue").Count > blueMatches.Count)
            {
                tag.Mode = "5";
            }

            if (attr.IndexOf("top", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                //上コメントの場合
                tag.Mode = "5";
            }
            // The checks run in this order, so shita or bottom override a top or ue found earlier;
            // for example, "ue shita" ends as mode 4.
            if (attr.IndexOf("shita", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tag.Mode = "4";
            }
            if (attr.IndexOf("bottom", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tag.Mode = "4";
            }

            //サイズ
            if (attr.IndexOf("big", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // big wins when both big and small appear. 37 and 18 are the sizes that
                // ConvertNico maps back to big and small.
                tag.FontSize = "37";
            }
            else if (attr.IndexOf("small", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tag.FontSize = "18";
            }

            //色
            if (blueMatches.Count > 0)
            {
                // Colors are tested in this fixed order and the first hit wins, so "red blue" ends
                // as blue. The blue test reuses the case-sensitive regex count from above, while
                // the other names ignore case.
                tag.CommentColor = Convert_16RGB_To_Dec(0, 0, 255);
            }
            else if (attr.IndexOf("red", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tag.CommentColor = Convert_16RGB_To_Dec(255, 0, 0);
            }
            else if (attr.IndexOf("pink", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tag.CommentColor = Convert_16RGB_To_Dec(255, 128, 128);
            }
            else if (attr.IndexOf("orange", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tag.CommentColor = Convert_16RGB_To_Dec(255, 192, 0);
            }
            else if (attr.IndexOf("yellow", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tag.CommentColor = Convert_16RGB_To_Dec(255, 255, 0);
            }
            else if (attr.IndexOf("green", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tag.CommentColor = Convert_16RGB_To_Dec(0, 128, 0);
            }
            else if (attr.IndexOf("cyan", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tag.CommentColor = Convert_16RGB_To_Dec(0, 255, 255);
            }
            else if (attr.IndexOf("purple", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tag.CommentColor = Convert_16RGB_To_Dec(128, 0, 128);
            }
            else if (attr.IndexOf("black", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tag.CommentColor = Convert_16RGB_To_Dec(0, 0, 0);
            }
            else if (attr.IndexOf("white", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tag.CommentColor = Convert_16RGB_To_Dec(255, 255, 255);
            }
            else
            {
                //カラーコード指定があったらそれでよし
                Match m = Regex.Match(attr, "#[0-9a-fA-F]{1,6}");

                // A #hex code is looked for only when no color word matched, and only the first
                // run of one to six hex digits is taken.
                if (m.Success)
                {
                    string hex = m.Value;
                    // Short codes are padded on the right with zeros to seven characters. For
                    // example, #f becomes #f00000, which gives red 240 and green and blue 0.
                    while (hex.Length < 7)
                    {
                        hex += "0";
                    }

                    try
                    {
                        byte red, green, blue;
                        red = Convert.ToByte(hex.Substring(1, 2), 16);  //rgb-dec
                        green = Convert.ToByte(hex.Substring(3, 2), 16);//rgb-dec
                        blue = Convert.ToByte(hex.Substring(5, 2), 16); //rgb-dec
                        tag.CommentColor = Convert_16RGB_To_Dec(red, green, blue);
                    }
                    catch
                    {
                    }
                }
            }

            return tag;
        }

        /// <summary>
        /// 10進数のrgbを16進数のアルゴリズムで変換して返す
        /// </summary>
        /// <param name="red">赤数値</param>
        /// <param name="green">緑数値</param>
        /// <param name="blue">青数値</param>
        /// <returns>16進数rgb→10進数</returns>
        private static string Convert_16RGB_To_Dec(byte red,byte green,byte blue)
        {
            // Builds a six-digit hex string and parses it back, which yields red*65536 + green*256
            // + blue as decimal text. For example, (255,128,128) gives ff8080, which is 16744576.
            string r = red.ToString("x2");
            string g = green.ToString("x2");
            string b = blue.ToString("x2");
            string buffer = r + g + b;
            int n = Convert.ToInt32(buffer, 16);
            return n.ToString();
        }

        /// <summary>
        /// httpsで画像取得
        /// </summary>
        /// <param name="url">取得したい画像のURL</param>
        /// <param name="cc">ログイン情報</param>
        /// <param name="TimeOut">タイムアウト時間</param>
        /// <param name="referer">どっから飛んできたかの情報</param>
        /// <returns>取得した画像</returns>
        private static async Task<Bitmap> GetCaptchaImageAsync(string url, CookieContainer cc, double TimeOut, string referer)
        {
            // A null cc gets a fresh container, so cookies from this captcha reply would not reach
            // the caller.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            if (cc == null)
            {
                cc = new CookieContainer();
            }
            req.CookieContainer = cc;
            // TimeOut is in milliseconds and truncated to int; the read/write timeout is set to
            // twice that.
            req.Timeout = (int)TimeOut;
            req.ReadWriteTimeout = req.Timeout * 2;
            req.UserAgent = UserAgent;
            req.Referer = referer;
            return await GetHttpsImage(req);
        }

        /// <summary>
        /// HttpsのURIをWebRequestして応答を画像に変換
        /// </summary>
        /// <param name="req">敵のURIへリクエストする機能</param>
        /// <returns>敵のURIへの応答を画像に変換</returns>
        private static async Task<Bitmap> GetHttpsImage(HttpWebRequest req)
        {
            // The blocking GetResponse call and the reads run on a pool thread through Task.Run.
            return await Task.Run(() => // run
            {
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())                 // 指定したビリビリのURLの応答を取得する
                {
                    using (Stream ResStream = res.GetResponseStream()) // 指定したビリビリのURIへの応答を画像に変換
                    {
                        byte[] LoadData = new byte[1024];
                        using (MemoryStream ms = new MemoryStream())
                        {
                            int bodyReadSize;

                            // The whole body is copied into memory in 1024-byte chunks, and the
                            // buffer is then rewound so Bitmap reads it from the start.
                            while ((bodyReadSize = ResStream.Read(LoadData, 0, LoadData.Length)) > 0)
                                ms.Write(LoadData, 0, bodyReadSize);

                            ms.Seek(0, SeekOrigin.Begin);
                            using (Bitmap image = new Bitmap(ms))
                            {
                                return new Bitmap(image);               // ms を閉じたあとも使えるよう、ストリームから離した写しを返す
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// 指定したURIにQuery文字列でPostし、結果を文字列で返す
        /// </summary>
        /// <param name="uriString">URI</param>
        /// <param name="parameter">Query文字列KEY[1]=VALUE&KEY[2]=VALUE...</param>
        /// <param name="TimeOut">接続タイムアウト(ms)</param>
        /// <param name="isStringResult">(true:レスポンスURIを返す false:本文を返す)</param>
        /// <param name="cc">ログイン情報</param>
        /// <param name="referer">リファレンスURL</param>
        /// <param name="ContentType"></param>
        /// <returns>結果の文字列</returns>
        private static async Task<string> PostReturnStringDataAsync(string uriString, string parameter, double TimeOut, bool isStringResult = false, CookieContainer cc = null, string referer = null, string ContentType = "application/x-www-form-urlencoded")
        {
            // The body is sent as UTF-8 exactly as given. Values are not encoded here, so callers
            // must encode whatever needs it.
            byte[] bs = Encoding.UTF8.GetBytes(parameter);                  // Query文字列をバイト配列に

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uriString);
            req.Timeout = (int)TimeOut;
            req.ReadWriteTimeout = req.Timeout * 2;
            req.UserAgent = UserAgent;
            // Without a caller container, a fresh one is used and then dropped, so cookies from
            // the reply are not kept.
            if (cc == null)
            {
                cc = new CookieContainer();
            }
            req.CookieContainer = cc;
            if (referer != null)
            {
                req.Referer = referer;
            }
            req.ContentType = ContentType;
            req.Method = "POST";
            // ContentLength is the UTF-8 byte count, not the character count, and it matches the
            // full buffer written below.
            req.ContentLength = bs.Length;

            using (Stream reqStream = await req.GetRequestStreamAsync())      // 送信用のリクエストストリーム
            {
                await reqStream.WriteAsync(bs, 0, bs.Length);                 // 作成したリクエストストリームにQuery文字列を書き込む

                return await GetTextStringAsync(req, isStringResult);          // ビリビリからのレスポンスを文字列に変換してreturnする
            }
        }

        /// <summary>
        /// 指定したURIにGETでリクエストし、結果を文字列で返す
        /// </summary>
        /// <param name="uriString">URI</param>
        /// <param name="cc">ログイン情報</param>
        /// <param name="TimeOut">接続タイムアウト(ms)</param>
        /// <param name="referer">リファレンスURL</param>
        /// <returns>結果の文字列</returns>
        private static async Task<string> GetReturnStringDataAsync(string uriString, CookieContainer cc, double TimeOut, string referer = null)
        {
            // Sets up the request the same way as the POST helper but sends no body, and always
            // returns the body text.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uriString);
            if (cc == null)
            {
                cc = new CookieContainer();
            }
            if (referer != null)
            {
                req.Referer = referer;
            }
            req.CookieContainer = cc;
            req.Timeout = (int)TimeOut;
            req.ReadWriteTimeout = req.Timeout * 2;
            req.UserAgent = UserAgent;
            req.Method = "GET";
            return await GetTextStringAsync(req, false);
        }

        /// <summary>
        /// 属性の値を取得します。
        /// </summary>
        /// <param name="node">属性ノード</param>
        /// <returns>属性の値</returns>
        private static string GetAttributeValue(XmlNode node)
        {
            try
            {
                return node.Value;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// XmlDocumentをUTF-8の文字列に書き出す
        /// </summary>
        /// <param name="doc">書き出すXmlDocument</param>
        /// <returns>XML文字列</returns>
        private static string GetTextString(XmlDocument doc)
        {
            // Writing through StringWriterExt makes Save emit an encoding="utf-8" declaration into
            // the returned string.
            StringWriterExt writer = new StringWriterExt();
            doc.Save(writer);
            string s = writer.ToString();
            writer.Close();
            return s;
        }

        /// <summary>
        /// URIをリクエストすると文字列になって帰ってきやがるクラス
        /// </summary>
        /// <param name="req">リクエスト</param>
        /// <param name="isStringResult">(true:レスポンスURIを返す false:本文を返す)</param>
        /// <returns></returns>
        private static async Task<string> GetTextStringAsync(HttpWebRequest req, Boolean isStringResult)
        {
            // GetResponse blocks on a pool thread. It throws a WebException on error statuses and
            // timeouts, and that exception propagates through the returned task.
            return await Task.Run(() => // run
            {
                string strBuffer = "";

                // 応答を取得する
                HttpWebResponse res = (HttpWebResponse)req.GetResponse();

                try
                {
                    // ResponseUri is the final address after any redirects, which HttpWebRequest
                    // follows by default.
                    string rs = res.ResponseUri.ToString();

                    if (isStringResult)
                    {
                        //レスポンスURIを文字列として得る場合のみ使用
                        return rs;
                    }

                    //ダウンロードリンクを得る場合のみ使用
                    if (rs.Contains("letv.com"))
                    {
                        // When the final URI contains that host, the URI plus a closing marker is
                        // placed before the body. GetCidforScrap looks for this marker and treats
                        // the text before it separately.
                        strBuffer = strBuffer + rs + "</letvlocation>";

                    }

                    //gzip対応
                    if (res.ContentEncoding == "gzip")
                    {
                        // GZIP解除
                        using (Stream gzipStream = new GZipStream(res.GetResponseStream(), CompressionMode.Decompress))
                        using (StreamReader reader2 = new StreamReader(gzipStream, Encoding.UTF8))
                        {
                            //データ取得
                            return strBuffer + reader2.ReadToEnd();
                        }
                    }
                    else if (res.ContentEncoding == "deflate")
                    {
                        // Deflate解除
                        using (Stream dfStream = new DeflateStream(res.GetResponseStream(), CompressionMode.Decompress))
                        using (StreamReader reader2 = new StreamReader(dfStream, Encoding.UTF8))
                        {
                            //データ取得
                            return strBuffer + reader2.ReadToEnd();
                        }
                    }
                    else
                    {
                        // Bodies are always decoded as UTF-8, whatever charset the server
                        // declares.
                        using (StreamReader reader2 = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                        {
                            //データ取得
                            return strBuffer + reader2.ReadToEnd();
                        }
                    }
                }
                finally
                {
                    // Runs even after the early returns above, so the response is disposed on
                    // every path.
                    if (res != null)
                        res.Dispose();
                }
            });
        }

        /// <summary>
        /// UTF-8(無効で不要な文字列)を除外したものを返す
        /// </summary>
        /// <param name="s">除外を行なう文字列</param>
        /// <returns>除外後の文字列</returns>
        private static string RemoveInvalidChar(string s)
        {
            // A null input becomes an empty string, so callers pass text to LoadXml instead of
            // null.
            if (s == null)
            {
                return "";
            }

            StringBuilder buff = new StringBuilder(); // バッファ用意
            for (int i = 0; i < s.Length; i++)        // 入力された文字列の数だけループ
            {
                // UTF8の無効文字除外
                string c = s.Substring(i, 1);
                char ch = c[0];
                // Drops C0 control characters and DEL except newline, so tab and carriage return
                // are dropped as well; for example, "a\r\nb" becomes "a\nb".
                if ((0x00 <= ch && ch <= 0x1f) || ch == 0x7f)
                {
                    if (ch == '\n')
                    {
                        buff.Append(c);
                    }
                }
                else
                {
                    buff.Append(c);
                }
            }
            // 戻り値
            if (buff.Length > 0)
            {
                // If every character was dropped, the original string is returned unchanged
                // instead of an empty one.
                s = buff.ToString();
            }
            return s;
        }

        /// <summary>
        /// &タグが残ってるかもしれんので消す
        /// </summary>
        /// <param name="s">書き換え対象文字列</param>
        /// <returns>書き換え後文字列</returns>
        private static string ConvertAmpersand(string s)
        {
            // &アンパサンドはかなり早めに変換
            // タイトル等に&が入っているとそのあとの変換ミスを引き起こすので
            string ret = s.Replace("&", "&amp;"); // 前期化、先に行っておかないとあとで生成される&も変換してしまう

            // Escaping every & first and then collapsing &amp;amp; keeps ampersands that were
            // already escaped single. For example, "a & b &amp; c" becomes "a &amp; b &amp; c",
            // while an entity such as &lt; becomes &amp;lt; and so parses as literal text.
            ret = ret.Replace("&amp;amp;", "&amp;"); // 多重エスケープを抑止する

            return ret;
        }

        /// <summary>
        /// API用にもっかい他の番号取ってくる(async class)
        /// </summary>
        /// <param name="MovieId">コメントを取得したい動画のIDを数値または文字列指定</param>
        /// <param name="cc"></param>
        /// <param name="TimeOut"></param>
        /// <returns></returns>
        public static async Task<string> GetCidforScrapAsync(string MovieId, CookieContainer cc, double TimeOut)
        {
            // Downloads the page with the caller's cookies and extracts a cid. A failed download
            // becomes an empty page and therefore an empty cid.
            return GetCidforScrap(await MovieHTMLDownload(MovieId, TimeOut, cc));
        }

        /// <summary>
        /// ページ文字列からcid一覧を取得する
        /// </summary>
        /// <param name="s">なにかビリビリ動画ページを表すコードの文字列</param>
        /// <returns>ビリビリ動画のcid</returns>
        private static string[] GetCidList(string s)
        {
            List<string> list = new List<string>();
            try
            {
                // Each "cid=" followed by digits yields its digits, in page order; for example,
                // cid=12345 gives "12345" because Substring(4) drops the four-character prefix.
                MatchCollection col = Regex.Matches(s, "cid=[0-9]+");
                foreach (Match mat in col)
                {
                    list.Add(mat.Value.Substring(4));
                }
            }
            catch
            {
            }
            return list.ToArray();
        }

        /// <summary>
        /// 動画ページのHTMLを取得する
        /// </summary>
        /// <param name="MovieId">取得したい動画のID</param>
        /// <param name="TimeOut">接続タイムアウト</param>
        /// <param name="cc">「GetCidforScrapAsync」を呼んで認可を取るために使用するcookie</param>
        /// <returns></returns>
        private static async Task<string> 
            MovieHTMLDownload(string MovieId, double TimeOut, CookieContainer cc = null)
        {
            // Requests index_1.html with the site root as the Referer. A null cc leaves the
            // request without a cookie container.
            string movieURL = bilibili_movie_url + MovieId + "/index_1.html";
            HttpWebRequest req =(HttpWebRequest)WebRequest.Create(movieURL);
            if (cc != null)
            {
                req.CookieContainer = cc;
            }
            req.Timeout = (int)TimeOut;
            req.ReadWriteTimeout = req.Timeout * 2;
            req.UserAgent = UserAgent;
            req.Referer = bilibili_url;
            req.Method = "GET";
            // Any failure yields an empty string instead of an exception.
            try
            {
                return await GetTextStringAsync(req, false);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// API用にもっかい他の番号取ってくる
        /// </summary>
        /// <param name="s">html</param>
        /// <returns></returns>
        private static string GetCidforScrap(string s)
        {
            string buffer;
            // Without the marker, the first cid= value anywhere in the page is returned, or an
            // empty string if there is none.
            int endID = s.IndexOf("</letvlocation>");
            if (endID == -1)
            {
                foreach (string id in GetCidList(s))
                {
                    return id;
                }
                return "";
            }

            // The text before the marker is searched for "#p" followed by digits, and the last
            // such match sets the page number; for example, #p3 gives 3. With no match pageNumber
            // stays -1, so no page link can equal it.
            string html = s.Substring(0, endID);

            int pageNumber = -1;
            MatchCollection col = Regex.Matches(html, "#p[0-9]+");
            if (col.Count > 0)
            {
                pageNumber = int.Parse(col[col.Count - 1].Value.Substring(2));
            }

            // The first bili-cid=" followed by digits anywhere in the page becomes the fallback
            // result. Substring(10) skips the ten characters of bili-cid=".
            Match mat = Regex.Match(s, "bili-cid=\"[0-9]+");
            buffer = "";
            if (mat.Success)
            {
                buffer = mat.Value.Substring(10);
            }

            // The page box is cut off at the first </div> after its start and must parse as XML. A
            // parse failure returns the fallback.
            int index = s.IndexOf("<div class=\"page_box\">");
            if (index != -1)
            {
                int end = s.IndexOf("</div>", index);
                string pageDivString = s.Substring(index, end + 6 - index);

                XmlDocument xdoc = new XmlDocument();
                try
                {
                    // id,nameのタグのないdivの中をXMLに
                    xdoc.LoadXml(pageDivString);
                }
                catch
                {
                    return buffer;
                }
                XmlNodeList nl = xdoc.GetElementsByTagName("a");
                if (nl.Count > 0)
                {
                    Dictionary<string, string> list = new Dictionary<string, string>();
                    foreach (XmlNode node in nl)
                    {
                        // Each link maps the digits of its text to its bili-cid attribute, which
                        // is empty when the attribute is absent.
                        string attr = GetNodeValue(node.Attributes.GetNamedItem("bili-cid"));
                        string page = GetCompressString(node.InnerText);
                        if (page.Length == 0)                           // 「次へ」など数字のないリンクはページ番号でないので飛ばす
                        {
                            continue;
                        }
                        list.Add(page, attr);
                    }

                    // The link whose number equals pageNumber supplies the cid. With no such link,
                    // the fallback from the bili-cid search is returned.
                    foreach (string key in list.Keys)
                    {
                        if (pageNumber == int.Parse(key))
                        {
                            return list[key];
                        }
                    }
                }
                return buffer;
            }
            return buffer;
        }
    }
}
