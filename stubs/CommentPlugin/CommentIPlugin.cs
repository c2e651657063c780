// Stand-in for the comment viewer's plug-in interface: the viewer hands it in and can't be had here.
// It holds the members that the plug-in (acfun.IBilibili) implements, as the plug-in writes them.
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
        CookieContainer container { get; set; }
        bool isLogin { get; set; }
        string account { get; set; }
        string password { get; set; }

        string MovieURL(string MovieId);
        string TagURL(string TagName);
        string SearchURL(string Keyword);
        Task<string> LoginAsync(string code = null);
        Task<string> GetCommentAsync(string MovieId, int Limit);
        Task<string> PostCommentAsync(string MovieId, string comment, string mail, long vpos);
        Task<XmlDocument> GetMovieInfoAsync(string MovieId);
        Task<string> CheckUpdateAsync();
        Task<Bitmap> GetCaptchaAsync();
        Task<string> DebugAsync(string arg);
    }
}
