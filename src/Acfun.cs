/*
 * Talks to AcFun over HTTP: it logs in with a form POST, turns a video's JSON metadata into a
 * movie XmlDocument, and turns the video's comment list into a UTF-8 XML string of chat elements.
 * Every request goes through GetHtmlAsync (GET) or AccessAsync (POST). Both set the same user
 * agent and timeout rule, use a caller-supplied CookieContainer, and pass the request to
 * GetResponseBodyAsync to be decompressed and read. Comments take two fetches: the video JSON is
 * read first to find the comment id, then the comment JSON is cleaned of control characters,
 * deserialized and converted. Passing the same CookieContainer to LoginAsync and to later calls
 * keeps the login cookies; a null container gives each request a fresh, discarded one.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml;

namespace acfun
{
    /// <summary>
    /// AcFun Client
    /// </summary>
    public static class Acfun
    {
        /// <summary>
        /// Your ComeTan ID
        /// </summary>
        const string YourId = "";

        /// <summary>
        /// The login POST sends this value as its Referer; the video and comment bases below are
        /// joined to an id by plain concatenation.
        /// </summary>
        const string BaseURL = "http://www.acfun.tv/";
        const string VideoURL = "http://api.acfun.tv/videos/";
        const string LoginURL = "https://www.acfun.tv/login.aspx";
        const string UserAgent = "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.1; WOW64; Trident/6.0)";

        /// <summary>
        /// Get Movie URL
        /// </summary>
        /// <param name="MovieId"></param>
        /// <returns></returns>
        public static string GetMovieURL(string MovieId)
        {
            // No escaping or validation is done, so an id of 12345 yields the movie base followed
            // directly by 12345.
            return MovieURL + MovieId;
        }

        /// <summary>
        /// Get Tag URL
        /// </summary>
        /// <param name="TagName"></param>
        /// <returns></returns>
        public static string GetTagURL(string TagName)
        {
            // The tag name goes after the query fragment unescaped, exactly as GetSearchURL does
            // with a keyword.
            return "http://www.acfun.tv/search.aspx#query=" + TagName;
        }

        /// <summary>
        /// Get Search URL
        /// </summary>
        /// <param name="Keyword"></param>
        /// <returns></returns>
        public static string GetSearchURL(string Keyword)
        {
            return "http://www.acfun.tv/search.aspx#query=" + Keyword;
        }

        /// <summary>
        /// Builds a user page address with the post-history fragment; ConvertXmlDocument is the
        /// only caller and passes the creator id.
        /// </summary>
        static string UserURL(string id)
        {
            return "http://www.acfun.tv/u/" + id + ".aspx#area=post-history";
        }

        const string MovieURL = "http://www.acfun.tv/v/ac";
        const string CommentURL = "http://comment.acfun.tv/";

        /// <param name="Account">User Mail Address</param>
        /// <param name="Password">Password</param>
        /// <param name="Code">Verify Code</param>
        /// <param name="cc">CookieContainer</param>
        /// <param name="TimeOut">TimeOut Milli Second</param>
        public static async Task<string> LoginAsync(string Account, string Password, string Code, CookieContainer cc, double TimeOut)
        {
            // Returns null on success and a fixed Japanese message string otherwise, so callers
            // test for null rather than catching exceptions.
            try
            {
                // Null account or password becomes an empty field, and both values are
                // percent-escaped for the form-urlencoded body.
                string pdata = "username=" + Uri.EscapeDataString(Account ?? "");
                pdata += "&password=" + Uri.EscapeDataString(Password ?? "");
                string ResJson = await AccessAsync(LoginURL, pdata, TimeOut, false, cc, BaseURL);

                // Success is a plain substring test, so it only matches when the response has no
                // whitespace around the colon.
                if (ResJson.Contains("\"success\":true"))
                {
                    return null;
                }
                else
                {
                    return "なんか間違ってます。";
                }
            }
            catch
            {
                // Any exception, including a timeout or a DNS failure, is reported with this
                // connection-failure message.
                return "接続できませんでした。";
            }
        }

        /// <param name="MovieId">Numeric part of MovieID</param>
        /// <param name="TimeOut">TimeOut Milli Second</param>
        public static async Task<string> GetCommentAsync(string MovieId, CookieContainer cc, double TimeOut)
        {
            // Fetches the same video JSON that GetMovieInfoAsync reads, but only to pull out the
            // comment id with a regex.
            string movieJson = await GetMovieJsonAsync(MovieId, cc, TimeOut);

            // The match covers the key, the colon, the opening quote and every character up to the
            // next quote, so the closing quote is excluded.
            Match m = Regex.Match(movieJson, @"commentId"":""[^""]+");
            string cId = "";
            if (m.Success)
            {
                // The prefix commentId":" is 12 characters long, so for commentId":"abc123 this
                // leaves abc123.
                cId = m.Value.Substring(12);
            }
            else
            {
                // An empty string means the video JSON had no comment id; callers see the same
                // result for a video with no comments.
                return "";
            }

            // Control characters are stripped before deserializing so that stray bytes in comment
            // text do not break the JSON reader.
            string commentJson = await GetHtmlAsync(CommentURL + cId + ".json", cc, TimeOut);
            return ReplaceComment(ExcludeInvalidChar(commentJson));

        }

        /// <summary>
        /// MovieInformation
        /// </summary>
        /// <param name="MovieId">Numeric part of MovieID</param>
        /// <param name="TimeOut">TimeOut Milli Second</param>
        public static async Task<XmlDocument> GetMovieInfoAsync(string MovieId, CookieContainer cc, double TimeOut)
        {
            // Uses the same endpoint as GetMovieJsonAsync and deserializes the body straight into
            // MovieInfo.
            string acjs = await GetHtmlAsync(VideoURL + MovieId, cc, TimeOut);

            // DataContractJsonSerializer matches JSON keys to the property names of MovieInfo
            // case-sensitively; keys it does not know are ignored.
            DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(MovieInfo));
            byte[] data = Encoding.UTF8.GetBytes(acjs);
            var ms = new MemoryStream(data);
            var info = (MovieInfo)s.ReadObject(ms);
            return ConvertXmlDocument(info);
        }

        /// <summary>
        /// Writes fields to a fixed set of child elements in a fixed order, followed by one tag
        /// element per tag; both creator elements are always appended, even when left empty.
        /// </summary>
        static XmlDocument ConvertXmlDocument(MovieInfo info)
        {
            XmlDocument xd = new XmlDocument();
            XmlElement root = xd.CreateElement("movie");
            {
                xd.AppendChild(root);

                XmlElement previewurl = xd.CreateElement("img_small_url");
                XmlElement name = xd.CreateElement("title");
                XmlElement desc = xd.CreateElement("author_comment");
                XmlElement viewer = xd.CreateElement("total_view_cnt");
                XmlElement adddate = xd.CreateElement("add_date");
                XmlElement username = xd.CreateElement("user_nickname");
                XmlElement userpage = xd.CreateElement("user_page");
                previewurl.InnerText = info.previewurl;
                name.InnerText = info.name;
                desc.InnerText = info.desc;
                viewer.InnerText = info.viewernum.ToString();

                // A creation time longer than ten digits is treated as milliseconds and cut to
                // seconds, so 1400000000123 becomes 1400000000.
                string utimes = info.createtime.ToString();
                if (utimes.Length > 10) utimes = utimes.Substring(0, 10);
                // The date text comes from DateTime.ToString with the current culture, so its
                // format depends on the machine.
                adddate.InnerText = FromUnixTime(long.Parse(utimes)).ToString();
                // A missing creator throws NullReferenceException here; it is swallowed, leaving
                // user_nickname and user_page empty.
                try
                {
                    username.InnerText = info.creator.name;
                    userpage.InnerText = UserURL(info.creator.id.ToString());
                }
                catch { }

                root.AppendChild(previewurl);
                root.AppendChild(name);
                root.AppendChild(desc);
                root.AppendChild(viewer);
                root.AppendChild(adddate);
                root.AppendChild(username);
                root.AppendChild(userpage);
                // The tags array must be present; a JSON body without tags leaves it null and this
                // loop throws.
                foreach (string tg in info.tags)
                {
                    XmlElement tag = xd.CreateElement("tag");
                    tag.InnerText = tg;
                    root.AppendChild(tag);
                }
            }
            return xd;
        }

        /// <summary>
        /// Returns the raw JSON text that GetCommentAsync searches for the comment id.
        /// </summary>
        static async Task<string> GetMovieJsonAsync(string MovieId, CookieContainer cc, double TimeOut)
        {
            return await GetHtmlAsync(VideoURL + MovieId, cc, TimeOut);
        }

        /// <summary>
        /// Property names mirror the video JSON keys exactly, which is why they are lower case.
        /// </summary>
        [DataContract]
        class MovieInfo
        {
            [DataMember]
            public long acId { get; set; }
            [DataMember]
            public string name { get; set; }
            [DataMember]
            public string desc { get; set; }
            [DataMember]
            public string previewurl { get; set; }
            [DataMember]
            public long viewernum { get; set; }
            [DataMember]
            public long createtime { get; set; }
            [DataMember]
            public Creater creator { get; set; }
            [DataMember]
            public string[] tags { get; set; }
        }

        /// <summary>
        /// Holds the creator object nested in the video JSON; ConvertXmlDocument reads its name and
        /// id.
        /// </summary>
        [DataContract]
        class Creater
        {
            [DataMember]
            public long id { get; set; }
            [DataMember]
            public string name { get; set; }
        }

        /// <summary>
        /// DanmakuString splits c into comma-separated display fields and writes m out as the
        /// comment text.
        /// </summary>
        [DataContract]
        class AcComment
        {
            [DataMember]
            public string c { get; set; }
            [DataMember]
            public string m { get; set; }
        }

        //生httpアクセス
        static async Task<string> GetHtmlAsync(string url,CookieContainer cc,double TimeOut, string referer = null)
        {
            // Sends a GET with the shared user agent and cookies; only a non-null referer is set
            // as a header.
            var web = (HttpWebRequest)WebRequest.Create(url);

            // A null container is replaced locally, so any cookies the response sets are lost once
            // the call ends.
            if (cc == null) cc = new CookieContainer();
            if (referer != null) web.Referer = referer;
            web.CookieContainer = cc;
            // TimeOut is in milliseconds and is truncated to int; the read/write timeout is double
            // that, so 5000 gives 10000.
            web.Timeout = (int)TimeOut;
            web.ReadWriteTimeout = web.Timeout * 2;

            web.UserAgent = UserAgent;
            web.Method = "GET";

            return await GetResponseBodyAsync(web, false);
        }

        /// <summary>
        /// Sends pdata as a UTF-8 body, form-urlencoded by default; IsResHeader makes the result
        /// the final response URI instead of the body.
        /// </summary>
        static async Task<string> AccessAsync(string url, string pdata, double TimeOut, bool IsResHeader = false, CookieContainer cc = null, string referer=null, string content_type = "application/x-www-form-urlencoded")
        {
            var sendBytes = Encoding.UTF8.GetBytes(pdata);
            var web = (HttpWebRequest)WebRequest.Create(url);

            web.Timeout = (int)TimeOut;
            web.ReadWriteTimeout = web.Timeout*2;

            web.UserAgent = UserAgent;

            if (cc == null) cc = new CookieContainer();
            
            web.CookieContainer = cc;
            if (referer != null) web.Referer = referer;

            web.ContentType = content_type;

            web.Method = "POST";
            // ContentLength must be set before GetRequestStreamAsync, because HttpWebRequest
            // rejects changes once the body stream is open.
            web.ContentLength = sendBytes.Length;

            using (var reqStream = await web.GetRequestStreamAsync())
            {
                await reqStream.WriteAsync(sendBytes, 0, sendBytes.Length);

                return await GetResponseBodyAsync(web, IsResHeader);
            }
        }

        /// <summary>
        /// Reads the response for either a GET or a POST request; the response is disposed once the
        /// string has been produced.
        /// </summary>
        static async Task<string> GetResponseBodyAsync(HttpWebRequest web,bool IsResHeader)
        {
            // GetResponse blocks, so it runs on a thread-pool thread to keep the caller's thread
            // free.
            return await Task.Run(() =>
            {
                using (var res = (HttpWebResponse)web.GetResponse())
                {
                    // After any redirects, ResponseUri is the address that answered, so this
                    // reports where the request ended up.
                    if (IsResHeader)
                        return res.ResponseUri.ToString();
                    else
                    {
                        // Decompression is chosen from the Content-Encoding header, and every
                        // branch decodes the text as UTF-8 whatever charset the server declares.
                        if (res.ContentEncoding == "gzip")
                        {
                            using (var gs = new System.IO.Compression.GZipStream(res.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress))
                            using (var sr = new System.IO.StreamReader(gs, Encoding.UTF8))
                            {
                                return sr.ReadToEnd();
                            }
                        }
                        else if (res.ContentEncoding == "deflate")
                        {
                            using (var gs = new System.IO.Compression.DeflateStream(res.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress))
                            using (var sr = new System.IO.StreamReader(gs, Encoding.UTF8))
                            {
                                return sr.ReadToEnd();
                            }
                        }
                        else
                        {
                            using (var sr = new System.IO.StreamReader(res.GetResponseStream(), Encoding.UTF8))
                            {
                                return sr.ReadToEnd();
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Deserializes the cleaned comment JSON as a top-level array of AcComment and passes it to
        /// DanmakuString.
        /// </summary>
        static string ReplaceComment(string AcJson)
        {
            DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(AcComment[]));
            byte[] data = Encoding.UTF8.GetBytes(AcJson);

            var ms = new MemoryStream(data);
            AcComment[] cmt =  (AcComment[])s.ReadObject(ms);

            return DanmakuString(cmt);
        }

        /// <summary>
        /// Builds a packet root with one chat element per usable comment, then turns the document
        /// into a string with a UTF-8 declaration.
        /// </summary>
        static string DanmakuString(AcComment[] acs)
        {
            XmlDocument xd = new XmlDocument();
            XmlElement root = xd.CreateElement("packet");
            {
                xd.AppendChild(root);

                foreach (AcComment ac in acs)
                {
                    // Messages containing an opening brace, a quoted single lowercase letter and a
                    // colon look like embedded JSON and are skipped.
                    if (JudgeComment(ac.m)) continue;
                    XmlElement chat = xd.CreateElement("chat");

                    // Field use below: 0 is time in seconds, 1 is a decimal color, 2 is a mode, 3
                    // is a size, 4 is the user id and 5 is a date, so at least six fields are
                    // expected.
                    string[] parm = ac.c.Split(',');
                    double seconds;
                    // A comment whose time field does not parse is dropped, not given a zero
                    // position.
                    if (!double.TryParse(parm[0], out seconds)) continue;

                    // Converts seconds to hundredths and truncates toward zero, so 12.345 becomes
                    // vpos 1234.
                    int vp = (int)(seconds * 100);
                    chat.SetAttribute("vpos", vp.ToString());
                    chat.SetAttribute("user_id", parm[4]);
                    string datestr = parm[5];
                    // Only the first ten characters of the date field are kept, which turns a
                    // 13-digit millisecond stamp into seconds.
                    if (datestr.Length > 10) datestr = datestr.Substring(0, 10);
                    chat.SetAttribute("date", datestr);

                    string option = "";

                    // Mode 4 adds shita and mode 5 adds ue; any other mode adds no position word.
                    switch (parm[2])
                    {
                        case "4":
                            option += "shita ";
                            break;
                        case "5":
                            option += "ue ";
                            break;
                    }
                    int sizen;
                    // A size of exactly 25 adds nothing; 18 adds small and 37 adds big, and a size
                    // that does not parse is skipped.
                    if (int.TryParse(parm[3], out sizen))
                    {
                        if (sizen < 25)
                        {
                            option += "small ";
                        }
                        else if (sizen > 25)
                        {
                            option += "big ";
                        }
                    }
                    // Only this exact string skips the color; any other value is parsed and
                    // written as six lowercase hex digits, so 16711680 becomes #ff0000.
                    if (parm[1] != "16777215")
                    {
                        option += "#" + int.Parse(parm[1]).ToString("x6");
                    }
                    // For example, mode 5, size 18 and color 16711680 give the mail value "ue
                    // small #ff0000" (the order is position, size, color).
                    chat.SetAttribute("mail", option);

                    chat.InnerText = ac.m;
                    root.AppendChild(chat);

                }
            }
            return XmlToString(xd);
        }

        /// <summary>
        /// Returns true for comments that DanmakuString should skip; a null message makes
        /// Regex.Match throw, and that case returns false.
        /// </summary>
        static bool JudgeComment(string str)
        {
            try
            {
                Match m = Regex.Match(str, @"{""[a-z]"":");
                return m.Success;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the node's Value, or an empty string if reading it throws, for example on a null
        /// node.
        /// </summary>
        static string GetNodeData(XmlNode node)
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
        /// XmlDocumentをstringに変換
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static string XmlToString(XmlDocument doc)
        {
            // Saving to a writer whose Encoding is UTF-8 makes the XML declaration say utf-8
            // instead of the utf-16 a plain StringWriter would give.
            using (StringWriterWithEncoding writer = new StringWriterWithEncoding())
            {
                doc.Save(writer);
                string ret = writer.ToString();
                writer.Close();
                return ret;
            }
        }

        /// <summary>
        /// Changes only the reported encoding; the text is still built in memory as a .NET string.
        /// </summary>
        class StringWriterWithEncoding : StringWriter
        {
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }
        }

        /// <summary>
        /// 文字列範囲を制限
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        static string ExcludeInvalidChar(string str)
        {
            // Keeps printable characters and newline, and drops the other C0 controls, including
            // tab and carriage return, plus DEL.
            StringBuilder sb = new StringBuilder();

            if (str == null) return "";
            if (str.Length < 1) return "";

            for (int p = 0; p < str.Length; p++)
            {
                char c = str[p];
                // For example, "a\r\nb" becomes "a\nb".
                if ((c > 0x1f && c != 0x7f) || c == '\n')
                {
                    sb.Append(c);
                }
            }
            // If every character was removed, the original string is returned unchanged rather
            // than an empty one.
            if (sb.Length > 0)
            {
                str = sb.ToString();
            }

            return str;
        }

        /// <summary>
        /// Escapes ampersands, then collapses doubled escapes, so "a&amp;b" becomes "a&amp;amp;b"
        /// and an existing "&amp;amp;" stays "&amp;amp;".
        /// </summary>
        static string EscapeStringAtXml(string str)
        {
            string ret = str.Replace("&", "&amp;");
            ret = ret.Replace("&amp;amp;", "&amp;");
            return ret;
        }

        /// <summary>
        /// UNIX時間→DateTime型へ変換
        /// </summary>
        /// <param name="unixTime"></param>
        /// <returns></returns>
        public static DateTime FromUnixTime(long unixTime)
        {
            // The epoch is built as UTC, and the seconds are added to it before the time-zone
            // shift.
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            dt = dt.AddSeconds(unixTime);
            // Adds a fixed nine hours, giving UTC+9 wall-clock time, while Kind stays Utc; 0
            // therefore gives 1970-01-01 09:00.
            dt = dt.AddHours(9);
            return dt;
        }



    }
}
