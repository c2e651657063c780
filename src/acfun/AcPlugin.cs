/*
 * Adapts a comment site to a host plugin interface. Fixed getters report what the plugin supports,
 * and paired fields hold settings the host can change. URL, login, comment and movie-info calls go
 * to static Acfun methods, passing the shared cookie container and timeout. Errors in fetching
 * become an empty string or an empty XmlDocument.
 */
using System;
using System.Xml;
using System.Net;
using System.Reflection;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Drawing;
using CommentPlugin;

namespace acfun
{
	public class IBilibili : CommentIPlugin
	{
		public string viewName { get { return "acfun"; } }
		public string fileTag { get { return "acfn"; } }
		public string siteURL { get { return "http://www.acfun.tv/"; } }
		public string siteName { get { return "AcFun弹幕视频网"; } }
		public bool canAppend { get { return false; } }
		public bool canLimit { get { return false; } }
		public bool needLogin { get { return false; } }
		public bool needCaptcha { get { return false; } }
		public bool needCaptcha_Get { get { return false; } }
		public bool needCaptcha_Post { get { return false; } }
		public bool needCaptcha_MovieInfo { get { return false; } }
		bool isAppend_ = false;
		public bool isAppend { get { return isAppend_; } set { isAppend_ = value; } }
		int limit_ = 1000;
		public int limit { get { return limit_; } set { limit_ = value; } }
		double timeout_ = 10000.0;
		public double timeout { get { return timeout_; } set { timeout_ = value; } }
		/// <summary>
		/// One container is handed to every Acfun call, so cookies set during login are sent with
		/// later requests.
		/// </summary>
		CookieContainer container_ = new CookieContainer();
		public CookieContainer container { get { return container_; } set { container_ = value; } }
		bool isLogin_ = false;
		public bool isLogin { get { return isLogin_; } set { isLogin_ = value; } }
		string account_ = "";
		/// <summary>
		/// Only a changed value clears isLogin, so assigning the same account again keeps the login
		/// state.
		/// </summary>
		public string account { get { return account_; } set { if(account_ != value) isLogin = false; account_ = value; } }
		string password_ = "";
		public string password { get { return password_; } set { if(password_ != value) isLogin = false; password_ = value; } }

		public string MovieURL(string MovieId) { return Acfun.GetMovieURL(MovieId); }
		public string TagURL(string TagName) { return Acfun.GetTagURL(TagName); }
		public string SearchURL(string Keyword) { return Acfun.GetSearchURL(Keyword); }

        public async Task<string> LoginAsync(string code = null)
		{
			return await Acfun.LoginAsync(account, password, code, container, timeout);
		}

		public async Task<string> GetCommentAsync(string MovieId, int Limit)
		{
			try
			{
				// Any exception here becomes an empty string, which is what the host gets on
				// failure.
				return await Acfun.GetCommentAsync(MovieId, container, timeout);
			}
			catch
			{
				return string.Empty;
			}
		}

        public async Task<string> PostCommentAsync(string MovieId, string comment, string mail, long vpos)
		{
			// Not supported
			return string.Empty;
		}

        public async Task<XmlDocument> GetMovieInfoAsync(string MovieId)
		{
			try
			{
				return await Acfun.GetMovieInfoAsync(MovieId, container, timeout);
			}
			catch
			{
				// On failure the caller gets a document with no root element.
				return new XmlDocument();
			}
		}

        public async Task<string> CheckUpdateAsync()
		{
			var ver = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
			var num = int.Parse(ver.FileVersion.Replace(".", ""));
			return num.ToString();
		}

        public async Task<Bitmap> GetCaptchaAsync()
		{
			// Captcha is not needed by this plugin, so no image is returned.
			return null;
        }

        // Debug APIs
        public async Task<string> DebugAsync(string arg)
        {
            return null;
        }
    }
}
