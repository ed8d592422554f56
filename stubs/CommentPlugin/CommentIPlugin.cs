// コメントビューアのプラグイン規約の代役(stand-in)。
// 本物のビューアはここでは手に入らないので、IBilibili が実装するメンバーだけを書き出したもの。
using System;
using System.Drawing;
using System.Net;
using System.Threading.Tasks;
using System.Xml;

namespace CommentPlugin
{
    public interface CommentIPlugin
    {
        string viewName { get; }
        string fileTag { get; }
        string siteURL { get; }
        string siteName { get; }
        bool canAppend { get; }
        bool canLimit { get; }
        bool needLogin { get; }
        bool needCaptcha { get; }
        bool needCaptcha_Get { get; }
        bool needCaptcha_Post { get; }
        bool needCaptcha_MovieInfo { get; }
        bool isAppend { get; set; }
        int limit { get; set; }
        double timeout { get; set; }
        int ng { get; set; }
        double num1 { get; set; }
        double num2 { get; set; }
        CookieContainer container { get; set; }
        bool isLogin { get; set; }
        string account { get; set; }
        string password { get; set; }

        string MovieURL(string MovieId);
        string TagURL(string TagName);
        string SearchURL(string Keyword);
        Task<string> LoginAsync(String code = null);
        Task<string> GetCommentAsync(String MovieId, int Limit);
        Task<string> PostCommentAsync(String MovieId, String comment, String mail, long vpos);
        Task<XmlDocument> GetMovieInfoAsync(String MovieId);
        Task<string> CheckUpdateAsync();
        Task<Bitmap> GetCaptchaAsync();
        Task<string> DebugAsync(string arg);
    }
}
