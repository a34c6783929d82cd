/*
 * Signs users in through an external OAuth portal and ties them to local accounts held in SQL
 * Server. AeriaPortal builds the browser authorization URL. CompleteLogin then swaps the returned
 * code for a token with a PostSubmitter form POST, fetches the profile and numeric user id through
 * CommonPortal.ExcuteHTTPGet, turns every response into strings with ParseJSON, and looks up the
 * matching cross-reference row through SqlAccess. SqlAccess keeps two static instances, dev and
 * production, chosen by its static UseDevServer flag. Each instance runs its queries one at a time
 * under a lock over a single connection that is opened when first needed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;
using System.Net;
using System.Security.Cryptography;

namespace Zenlefen.PortalAccess
{
    /// <summary>
    /// Derived from WebClient to support 
    /// only required configuration
    /// </summary>
    public class PortalWebClient : WebClient
    {
        /// <summary>
        /// Every request WebClient makes passes through here. Keep-alive is forced on, and gzip or
        /// deflate bodies are decompressed before DownloadString sees them, which matches the
        /// Accept-Encoding header that ExcuteHTTPGet sends. The cast to HttpWebRequest holds for
        /// the http and https addresses this code builds.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);
            request.KeepAlive = true;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return request;
        }
    }
    

    /// <summary>
    /// Base class for all portal types
    /// </summary>
    public abstract class CommonPortal
    {
        /// <summary>
        /// Base address of the local site. AuthDialogURL uses it to build the redirect_uri the
        /// portal sends the browser back to.
        /// </summary>
        protected string ZenlefenWebServer;
        /// <summary>
        /// Chooses between the portal's test and main servers, and whether basic-auth credentials
        /// are exposed, in the subclass properties.
        /// </summary>
        protected bool TestServerMode = false;
        public static string ZENLEFEN_CREATE_ACCT_URL_NORMAL = "https://account.example/support/registration_base.aspx";
        public static string ZENLEFEN_CREATE_ACCT_URL_AUTO = "https://account.example/response/create-autoaccount-response.aspx";
        /// <summary>
        /// Log and LogException both append to this fixed path. AppendAllText creates the file if
        /// it is missing, but it throws if the folder does not exist.
        /// </summary>
        private static string LOG_FILE = @"C:\temp\PortalAccess.log";

        public CommonPortal(string zenlefenWebServer, bool testServerMode)
        {
            ZenlefenWebServer = zenlefenWebServer;
            TestServerMode = testServerMode;
        }

        public abstract bool AutoCreateZenlefenAccount { get; }
        public abstract int PortalID { get; }

        /// <summary>
        /// Performs a GET with browser-like headers and returns the body as a string. Origin and
        /// Referer are sent only when the caller passes non-null values; every call in this code
        /// passes null for both. DownloadString throws a WebException on a non-success status, so
        /// callers never see an error body.
        /// </summary>
        protected string ExcuteHTTPGet(string url, string originServer, string referer)
        {
            using (PortalWebClient wc = new PortalWebClient())
            {
                if(originServer!=null)
                    wc.Headers["Origin"] = originServer;
                if (referer != null)
                    wc.Headers["Referer"] = referer;
                wc.Headers["Cache-Control"] = "max-age=0";
                wc.Headers["Accept"] = "application/xml,application/xhtml+xml,text/html;q=0.9,text/plain;q=0.8,image/png,*/*;q=0.5";
                wc.Headers["Accept-Encoding"] = "gzip,deflate,sdch";
                wc.Headers["Accept-Language"] = "en-US,en;q=0.8";
                wc.Headers["Accept-Charset"] = "ISO-8859-1,utf-8;q=0.7,*;q=0.3";
                wc.Headers["User-Agent"] = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.1 (KHTML, like Gecko) Chrome/21.0.1180.89 Safari/537.1";
                return wc.DownloadString(url);
            }
        }


        /// <summary>
        /// Basic JSON parser, only handles basic responses
        /// </summary>
        public static object ParseJSON(string json)
        {
            // Produces one of three shapes, so callers test the result with "is": a Dictionary for
            // a single object, a List of Dictionaries when splitting yields more than one
            // fragment, or a plain string when the input has no brace. A null json throws
            // NullReferenceException at the Contains call.
            object ret = null;

            if (json.Contains("{"))
            {
                // All closing braces are dropped and the text is split at opening braces. Example:
                // {"access_token":"abc","expires_in":"3600"} leaves the single fragment
                // "access_token":"abc","expires_in":"3600".
                string[] arr = json.Replace("}", "").Split(new char[] { '{' }, System.StringSplitOptions.RemoveEmptyEntries);

                // The List is created only when there are two or more fragments. With exactly one
                // fragment, the Dictionary built in the loop becomes the return value.
                if (arr.Length > 1) ret = new List<Dictionary<string, string>>();

                foreach (string s in arr)
                {
                    Dictionary<string, string> dDict = new Dictionary<string, string>();
                    if (arr.Length == 1) ret = dDict; else ((List<Dictionary<string, string>>)ret).Add(dDict);
                    string[] entries = s.Split(new char[] { ',' });
                    foreach (string entry in entries)
                    {
                        // Quotes are stripped, then the entry is split at colons and only the
                        // first two parts are kept. From the example above this yields
                        // access_token=abc and expires_in=3600. Entries with no colon are skipped,
                        // and a repeated key keeps its last value.
                        string[] keyval = entry.Replace("\"", "").Split(new char[] { ':' });
                        if (keyval.Length < 2)
                            continue;
                        dDict[keyval[0].Trim()] = keyval[1].Trim();
                    }
                }
            }
            else
            {
                // A response with no braces is treated as a bare value. Example: "1234" with its
                // quotes becomes 1234, which GetUserID then parses as the user id.
                ret = json.Replace("\"", "");
            }

            return ret;
        }

        public static void Log(string s)
        {
            // The timestamp uses local time in the current culture's format.
            s = DateTime.Now.ToString()+": "+s+Environment.NewLine;
            System.IO.File.AppendAllText(LOG_FILE, s);
        }

        public static void LogException(string title, Exception ex)
        {
            String s = DateTime.Now.ToString() + ": " + title + Environment.NewLine + ex.ToString() + Environment.NewLine;
            System.IO.File.AppendAllText(LOG_FILE, s);
        }

    }

    /// <summary>
    /// Class to post values to a URL, also returns the response
    /// </summary>
    public class PostSubmitter
    {
        /// <summary>
        /// Specifies POST or GET
        /// </summary>
        public enum PostTypeEnum { Get, Post };

        /// <summary>
        /// RefererURL, Cookies and OriginServer take effect only when Type is Post. The GET branch
        /// of PostData ignores them.
        /// </summary>
        public string RefererURL = null;
        public HttpCookieCollection Cookies = null;
        public string OriginServer = null;

        // Private instance variables...
        private string m_url = string.Empty;
        /// <summary>
        /// Starts non-null, so PostItems.Add works straight after the parameterless constructor, as
        /// GetAccessToken relies on.
        /// </summary>
        private NameValueCollection m_values = new NameValueCollection();
        /// <summary>
        /// GET is the default, so a caller that wants a form POST must set Type, as GetAccessToken
        /// does.
        /// </summary>
        private PostTypeEnum m_type = PostTypeEnum.Get;

        public PostSubmitter() { }

        public PostSubmitter(string url)
            : this()
        {
            m_url = url;
        }

        public PostSubmitter(string url, NameValueCollection values)
            : this(url)
        {
            // Stores the caller's collection itself, not a copy, so later PostItems.Add calls
            // change that collection.
            m_values = values;
        }

        /// <summary>
        /// Dest URL
        /// </summary>
        public string Url
        {
            get { return m_url; }
            set { m_url = value; }
        }

        /// <summary>
        /// Post items
        /// </summary>
        public NameValueCollection PostItems
        {
            get { return m_values; }
            set { m_values = value; }
        }

        /// <summary>
        /// Verb: GET or POST
        /// </summary>
        public PostTypeEnum Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        /// <summary>
        /// Posts the data using the method specified 
        /// </summary>
        public string Post()
        {
            // Build a string with all the values
            StringBuilder sb = new StringBuilder();

            // Builds the body or query string from every name/value pair in order. Keys are added
            // as they are, and values are URL-encoded by EncodeAndAddItem.
            for (int i = 0; i < m_values.Count; i++)
            {
                EncodeAndAddItem(ref sb, m_values.GetKey(i), m_values[i]);
            }

            // Add the vars to the url
            return PostData(m_url, sb.ToString());
        }

        /// <summary> 
        /// Post the data to the specified url 
        /// </summary> 
        public string Post(string url)
        {
            // Overwrites the stored URL, so it stays in effect for later calls to the
            // parameterless Post.
            m_url = url;
            return Post();
        }

        /// <summary> 
        /// Post the data to the specified url 
        /// </summary> 
        public string Post(string url, NameValueCollection values)
        {
            m_values = values;
            return Post(url);
        }

        /// <summary> 
        /// Main procedure to post the data 
        /// </summary> 
        private string PostData(string url, string postData)
        {
            // Turns off the Expect: 100-continue handshake so the body goes out with the headers.
            // This is a static ServicePointManager setting, so it applies across the process, not
            // just to this request.
            System.Net.ServicePointManager.Expect100Continue = false;
            HttpWebRequest webRequest = null;

            if (m_type == PostTypeEnum.Post)
            {
                Uri uri = new Uri(url);

                // Header and cookie set-up below happens only in this POST branch.
                webRequest = (HttpWebRequest)WebRequest.Create(uri);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                if (RefererURL != null)
                    webRequest.Referer = RefererURL;

                webRequest.Headers["Cache-Control"] = "max-age=0";

                if (OriginServer != null)
                    webRequest.Headers.Add("Origin", OriginServer);
                
                webRequest.Accept= "application/xml,application/xhtml+xml,text/html;q=0.9,text/plain;q=0.8,image/png,*/*;q=0.5";
                if (Cookies != null)
                {
                    // A fresh container receives a copy of each incoming cookie, by name and
                    // value, bound to the target URI. Domain, path and expiry of the originals are
                    // not carried over.
                    webRequest.CookieContainer = new CookieContainer();
                    foreach (string name in Cookies)
                    {
                        webRequest.CookieContainer.Add(uri, new Cookie(name, Cookies[name].Value));
                    }
                }
                webRequest.Headers["Accept-Encoding"] = "gzip,deflate";
                webRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                webRequest.Headers["Accept-Language"] = "en-US,en;q=0.8";
                webRequest.Headers["Accept-Charset"] = "ISO-8859-1,utf-8;q=0.7,*;q=0.3";
                webRequest.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 6.1; en-US) AppleWebKit/533.3";

                // POST the data. 
                ASCIIEncoding encoding = new ASCIIEncoding();
                // URL-encoded values are pure ASCII, so each character becomes one byte. That is
                // why ContentLength can be set from the string length.
                byte[] data = encoding.GetBytes(postData);

                webRequest.ContentLength = postData.Length;
                using (Stream stream = webRequest.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }
            else
            {
                // Create a new uri object and append the 
                // postData to the url. Doing this automatically 
                // converts the request to a get. 
                Uri uri = new Uri(url + "?" + postData);

                // Only the verb is set here. For GET, Referer, Origin, Cookies and the Accept
                // headers are not applied. An empty postData leaves the URL ending in a bare "?".
                webRequest = (HttpWebRequest)WebRequest.Create(uri);
                webRequest.Method = "GET";

            }

            // make the call and get the response 
            string responseData = string.Empty;
            // GetResponse throws a WebException on a non-success status, so an error response
            // never reaches the read below.
            HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
            using (Stream s = response.GetResponseStream())
            {
                // The body is decoded as UTF-8 whatever charset the response declares.
                using (StreamReader sr = new StreamReader(s, System.Text.Encoding.UTF8))
                {
                    responseData = sr.ReadToEnd();
                }
            }
            // Closing the response releases the connection for reuse.
            response.Close();
            return responseData;
        }

        /// <summary> 
        /// Encode the item and add it to the string. 
        /// item will be separated with & from other items
        /// </summary> 
        /// <param name="baseRequest">The previously encoded data.</param>
        /// <param name="dataItem">The data to encode.</param>
        private void EncodeAndAddItem(ref StringBuilder baseRequest, string key, string dataItem)
        {
            if (baseRequest == null)
            {
                baseRequest = new StringBuilder();
            }
            // An ampersand is written only between pairs. Example: a=1 then b="x y" gives
            // a=1&b=x+y, because UrlEncode turns a space into a plus sign.
            if (baseRequest.Length != 0)
            {
                baseRequest.Append("&");
            }
            baseRequest.Append(key);
            baseRequest.Append("=");
            baseRequest.Append(HttpUtility.UrlEncode(dataItem));
        }
    }
    

    /// <summary>
    /// Portal for old Aeria system
    /// </summary>
    public class AeriaPortal : CommonPortal
    {
        /// <summary>
        /// Used as portal_id in the database lookups for this portal.
        /// </summary>
        public const int PORTAL_ID = 1;
        public string[] TestAccounts = { "ZenleFenTest1", "ZenleFenTest2", "ZenleFenTest3", "ZenleFenTest4", "ZenleFenTest5", "ZenleFenTest6", "ZenleFenTest7", "ZenleFenTest8", "ZenleFenTest9", "ZenleFenTest10" };

        /// <summary>
        /// Maps a game code to a two-element array: index 0 is the client id and index 1 is the
        /// client secret. ClientID and ClientSecret read these entries through SelectedGame.
        /// </summary>
        public static Dictionary<string, string[]> KeysAndSecrets = new Dictionary<string, string[]>()
        {
            {"taus",new string[]{"CLIENT_ID_TAUS_PLACEHOLDER","CLIENT_SECRET_PLACEHOLDER"}},
            {"tade",new string[]{"CLIENT_ID_TADE_PLACEHOLDER","CLIENT_SECRET_PLACEHOLDER"}},
            {"taru",new string[]{"CLIENT_ID_TARU_PLACEHOLDER","CLIENT_SECRET_PLACEHOLDER"}},
            {"tapt",new string[]{"CLIENT_ID_TAPT_PLACEHOLDER","CLIENT_SECRET_PLACEHOLDER"}}

        };

        /// <summary>
        /// TestServerMode picks between the test and main address of each server pair below.
        /// </summary>
        public static string TEST_WEB_SERVER = "http://test.aeriagames.com";
        public static string MAIN_WEB_SERVER = "https://www.aeriagames.com";

        public static string TEST_API_SERVER = "http://api.test.aeriagames.com";
        public static string MAIN_API_SERVER = "https://api.aeriagames.com";

        /// <summary>
        /// Returned by AuthDialogUsername and AuthDialogPassword only in test mode. Outside test
        /// mode those properties return null.
        /// </summary>
        private static string TEST_BASIC_USERNAME = "TEST_USERNAME_PLACEHOLDER";
        private static string TEST_BASIC_PASS = "TEST_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// Affects only the state value in AuthDialogURL. It is separate from the static
        /// SqlAccess.UseDevServer, which the constructor does not set.
        /// </summary>
        private bool UseDevServer = false;

        /// <summary>
        /// Fixed to one key, so every ClientID and ClientSecret lookup reads the "taus" entry. A
        /// key missing from KeysAndSecrets would throw KeyNotFoundException.
        /// </summary>
        private string SelectedGame { get { return "taus"; } }

        public override int PortalID { get { return PORTAL_ID; } }

        public AeriaPortal(string zenlefenWebServer, bool devModeDB, bool testServerMode) : base(zenlefenWebServer, testServerMode)
        {
            UseDevServer = devModeDB;
        }

        public override bool AutoCreateZenlefenAccount
        {
            get { return true; }
        }

        public string WebServerURL
        {
            get { return TestServerMode ? TEST_WEB_SERVER : MAIN_WEB_SERVER; }
        }
        

        public string APIServerURL
        {
            get { return TestServerMode ? TEST_API_SERVER : MAIN_API_SERVER; }
        }
        

        public string ClientID
        {
            get { return KeysAndSecrets[SelectedGame][0]; }
        }

        public string ClientSecret
        {
            get { return KeysAndSecrets[SelectedGame][1]; }
        }

        public string AuthDialogURL
        {
            get
            {
                StringBuilder ret = new StringBuilder(WebServerURL + "/dialog/oauth");

                ret.Append("?response_type=code");
                // Under OAuth the portal returns state unchanged with the code, so the return page
                // can tell which mode the dialog was opened in.
                if (UseDevServer)
                    ret.Append("&state=aeria_dev_xx");
                else
                    ret.Append("&state=aeria_xx");
                ret.Append("&theme=api_ignite");
                ret.Append("&redirect_uri=" + ZenlefenWebServer + "/portal/loginreturn.aspx");
                ret.Append("&client_id=" + ClientID);

                return ret.ToString();
            }
        }

        public string AuthDialogUsername
        {
            get
            {
                return TestServerMode ? TEST_BASIC_USERNAME : null;
            }
        }

        public string AuthDialogPassword
        {
            get
            {
                return TestServerMode ? TEST_BASIC_PASS : null;
            }
        }

        public string LogoutURL
        {
            get { return WebServerURL+"/logout"; }
        }

        public string AccessTokenURL
        {
            get { return APIServerURL+"/oauth/access_token"; }
        }

        /// <summary>
        /// The steps depend on one another in this order. The token is needed for both API calls,
        /// and the profile's username is needed for the id lookup. Any exception from the HTTP
        /// calls, parsing or database access propagates to the caller. The cookies argument is not
        /// forwarded; null is passed instead.
        /// </summary>
        public ZenlefenPortalAccountRecord CompleteLogin(string loginCode, string referURL, HttpCookieCollection cookies, string originServer)
        {
            AeriaAccessToken accessToken = GetAccessToken(loginCode, referURL, null, originServer);

            Dictionary<string, string>  userProfile = GetUserProfile(accessToken);
            int userID = GetUserID(accessToken, userProfile["username"]);
            
            // The lookup passes a null username, so the row is matched by portal_id and
            // portal_userid. If no row exists, the record comes back with IsValid false but still
            // carries the ids given.
            ZenlefenPortalAccountRecord record = SqlAccess.TgMasterDBAccess.GetZenleFenPortalAccount(PortalID,userID,null);

            // The tokens are set only on the in-memory record. Writing them to the database is
            // done separately by UpdatePortalAccess.
            record.AccessToken = accessToken.Token;
            record.RefreshToken = accessToken.RefreshToken;
            record.PortalUsername = userProfile["username"]; //Portal username may not exist in our DB

            //Log for testing
            CommonPortal.Log("ID="+userID+", Profile="+userProfile["username"]+", HZAcct="+(record.IsValid?record.ZenlefenAccountID.ToString():"<NONE>") );

            return record;
        }

        /// <summary>
        /// Exchanges a one-time authorization code for tokens using a form-encoded POST to
        /// AccessTokenURL. A null is returned unless the response parses as a single JSON object.
        /// </summary>
        public AeriaAccessToken GetAccessToken(string loginCode, string referURL, HttpCookieCollection cookies, string originServer)
        {
            PostSubmitter post = new PostSubmitter();
            post.RefererURL = referURL;
            post.Cookies = cookies;
            post.Url = AccessTokenURL;
            post.OriginServer = originServer;

            post.PostItems.Add("grant_type", "authorization_code");
            post.PostItems.Add("code", loginCode);
            post.PostItems.Add("client_id", ClientID);
            post.PostItems.Add("client_secret", ClientSecret);
            post.Type = PostSubmitter.PostTypeEnum.Post;

            string result = post.Post();
            
            if (result != null)
            {
                object jsonData = ParseJSON(result);
                // The AeriaAccessToken constructor needs all four token keys. If any is missing it
                // throws KeyNotFoundException rather than returning null.
                if(jsonData is Dictionary<string,string>)
                    return new AeriaAccessToken(jsonData as Dictionary<string, string>);
            }
            return null;
        }

        public int GetUserID(AeriaAccessToken accessToken, string username)
        {
            // Expects a bare JSON value in response. Example: "1234" becomes 1234. A non-numeric
            // value makes int.Parse throw FormatException, and an object response throws "No ID".
            string strCall = APIServerURL + "/services/v1/user/uid.json?access_token=" + accessToken.Token+"&username="+username;
            string strResult = ExcuteHTTPGet(strCall, null, null);
            object jsonData = ParseJSON(strResult);
            if (jsonData is string)
                return int.Parse(jsonData as string);
            else
                throw new Exception("No ID");
        }


        public Dictionary<string, string> GetUserProfile(AeriaAccessToken accessToken)
        {
            // Asks for username and first_name. CompleteLogin reads only username, and it gets
            // null here when the response is not a single object.
            string strCall = APIServerURL + "/services/v1/user/profile.json?access_token=" + accessToken.Token+"&fields=username,first_name";
            string strResult = ExcuteHTTPGet(strCall, null, null);
            object jsonData = ParseJSON(strResult);
            if (jsonData is Dictionary<string, string>)
                return jsonData as Dictionary<string, string>;
            else
                return null;
        }

        /// <summary>
        /// Returns 0 when the response is not a single object, has no balance key, or the value
        /// does not parse as an int. A 0 therefore does not by itself mean the balance is zero.
        /// </summary>
        public int GetCurrencyBalance(AeriaAccessToken accessToken)
        {
            string strCall = APIServerURL + "/services/v1/billing/balance.json?access_token=" + accessToken.Token;
            string strResult = ExcuteHTTPGet(strCall, null, null);
            object jsonData = ParseJSON(strResult);
            if (jsonData is Dictionary<string, string>)
            {
                Dictionary<string, string> dData = jsonData as Dictionary<string, string>;
                if (dData.ContainsKey("balance"))
                {
                    int ret=0;
                    if(int.TryParse(dData["balance"],out ret))
                        return ret;
                }
            }

            return 0;
        }
    }

    public class AeriaAccessToken
    {
        public string Token;
        public DateTime ExpireTime;
        public string Type;
        public string RefreshToken;

        public AeriaAccessToken() { }
        public AeriaAccessToken(Dictionary<string, string> d)
        {
            Token = d["access_token"];
            // expires_in is a count of seconds from the moment of parsing, in local time. Example:
            // "3600" makes ExpireTime one hour after this constructor runs. A missing or
            // non-numeric value throws.
            ExpireTime = DateTime.Now.AddSeconds(int.Parse(d["expires_in"]));
            Type = d["token_type"];
            RefreshToken = d["refresh_token"];
        }

        public override string ToString()
        {
            return Token+" (expires "+ExpireTime.ToString()+")";
        }
    }

    /// <summary>
    /// Holds one row of the portal table. ReadAllPortals fills it, and the four URL fields and
    /// Oauth_Method are null where the column is NULL.
    /// </summary>
    public class PortalDBRecord
    {
        public int ID;
        public string Name;
        public string Oauth_Method;
        public string Oauth_URL_Browser_Login;
        public string Oauth_URL_Access_Token;
        public string Oauth_URL_Renew_Token;
        public string Oauth_URL_Logout;

        public PortalDBRecord() { }
    }

    /// <summary>
    /// Joins a local account to a portal identity. IsValid becomes true only when
    /// GetZenleFenPortalAccount finds a row. Otherwise only the input ids are filled in.
    /// </summary>
    public class ZenlefenPortalAccountRecord
    {
        public int ZenlefenAccountID;
        public string ZenlefenUsername;
        public string ZenlefenPassword;
        public byte[] ZenlefenPasswordHash;
        public int PortalID;
        public int PortalUserID;
        public string PortalUsername;
        public int PortalAccountXrefID;
        public string AccessToken;
        public string RefreshToken;
        public bool IsValid=false;

        public ZenlefenPortalAccountRecord() { }
    }

    public class SqlAccess
    {
        /// <summary>
        /// Each static instance is built with only one connection string: dev for the first,
        /// production for the second.
        /// </summary>
        public static SqlAccess _TgMasterDBAccessDev = null;
        public static SqlAccess _TgMasterDBAccessProduction = null;
        /// <summary>
        /// Every SqlAccess instance reads this flag on each call to pick its connection string and
        /// connection. Because an instance holds only the string for its own side, the pairing
        /// holds only while the flag keeps the value it had when the instance was fetched.
        /// </summary>
        public static bool UseDevServer = false;

        public static SqlAccess TgMasterDBAccess
        {
            get
            {

                // Both instances are created on first access, whichever flag value is set.
                // Constructing one only stores the string; no connection is opened until a query
                // runs.
                if (_TgMasterDBAccessDev == null)
                {
                    String sTarget = "Server=devsql.example;Database=tgmaster;User Id=HiPatchUser;Password=DEV_PASSWORD_PLACEHOLDER";
                    _TgMasterDBAccessDev = new SqlAccess(sTarget, false);
                }
                if (_TgMasterDBAccessProduction == null)
                {
                    String sTarget = "Database=TGMaster;Server=prodsql.example;User ID=hz_reg_user;password=XXXX;Max Pool Size = 500;Pooling = True;";
                    string a = "ENCODED_PASSWORD_PLACEHOLDER";
                    string p = "";
                    // Each character of a is moved one code point lower. The resulting text
                    // replaces the XXXX marker in the connection string.
                    foreach (char c in a) p += (char)(c - 1);
                    _TgMasterDBAccessProduction = new SqlAccess(sTarget.Replace("XXXX", p), true);
                }

                return UseDevServer ? _TgMasterDBAccessDev : _TgMasterDBAccessProduction;
            }
        }


        private string _ConnectStringDev = null;
        private string ConnectString { get { return UseDevServer ? _ConnectStringDev : _ConnectStringProduction; } }
        private string _ConnectStringProduction = null;
        
        private SqlConnection _ConnectionDev = null;
        private SqlConnection _ConnectionProduction = null;
        /// <summary>
        /// Reads and writes the dev or production connection field according to the static flag at
        /// the moment of access.
        /// </summary>
        private SqlConnection Connection { get { return UseDevServer ? _ConnectionDev : _ConnectionProduction; } set { if (UseDevServer)_ConnectionDev = value; else _ConnectionProduction = value; } }

        /// <summary>
        /// A SqlConnection can run only one open reader at a time. Each public method holds this
        /// lock for its whole use of the shared connection.
        /// </summary>
        private object LockObject = new object();
        private Exception LastException = null;
        /// <summary>
        /// Set only by GetZenleFenPortalAccount, to the query text it last built.
        /// </summary>
        public string DebugLastSQL = "";

        public SqlAccess(string connectionString, bool production)
        {
            if (production)
                _ConnectStringProduction = connectionString;
            else
                _ConnectStringDev = connectionString;
        }

        /// <summary>
        /// Reuses the connection unless it is missing, Closed or Broken; in those cases it discards
        /// the old one and opens a new one. If opening fails, dev mode rethrows and production
        /// returns false. The callers ignore that result, so in production the next command fails
        /// with its own exception.
        /// </summary>
        private bool OpenDBIfNeeded()
        {
            if (Connection != null && Connection.State != ConnectionState.Closed)
                if (Connection.State != ConnectionState.Broken)
                    return true;

            try
            {
                // Closing a broken connection can throw. The error is swallowed because the
                // connection is replaced right after.
                if (Connection != null)
                    Connection.Close();
            }
            catch { }

            try
            {
                Connection = new SqlConnection(ConnectString);
                Connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                LastException = ex;
                if (UseDevServer)
                    throw;
                else
                    return false;
            }
        }

        /// <summary>
        /// Reads the whole portal table. Columns 0 and 1 are read without a NULL check, so a NULL
        /// there throws. The reader is closed even if reading fails partway.
        /// </summary>
        public List<PortalDBRecord> ReadAllPortals()
        {
            lock (LockObject)
            {
                OpenDBIfNeeded();

                string procName = "SELECT portal_id,name,oauth_method,oauth_url_browser_login,oauth_url_access_token,oauth_url_renew_token,oauth_url_logout FROM portal";

                SqlCommand cmd = new SqlCommand(procName, Connection);
                SqlDataReader reader = cmd.ExecuteReader();

                List<PortalDBRecord> res = new List<PortalDBRecord>();
                try
                {
                    while (reader.Read())
                    {
                        PortalDBRecord record = new PortalDBRecord();
                        record.ID = reader.GetInt32(0);
                        record.Name = reader.GetString(1);
                        record.Oauth_Method = reader.IsDBNull(2) ? null : reader.GetString(2);
                        record.Oauth_URL_Browser_Login = reader.IsDBNull(3) ? null : reader.GetString(3);
                        record.Oauth_URL_Access_Token = reader.IsDBNull(4) ? null : reader.GetString(4);
                        record.Oauth_URL_Renew_Token = reader.IsDBNull(5) ? null : reader.GetString(5);
                        record.Oauth_URL_Logout = reader.IsDBNull(6) ? null : reader.GetString(6);
                        res.Add(record);
                    }
                }
                finally
                {
                    reader.Close();
                }

                return res;

            }
        }

        /// <summary>
        /// No row is removed. The row's portal_id and portal_userid are set to -1 and its username
        /// gets an invalid_ prefix, so lookups by portal and user no longer match it. An unknown id
        /// simply updates zero rows.
        /// </summary>
        public void DangerHackDeletePAX(int paxID)
        {
            lock (LockObject)
            {
                OpenDBIfNeeded();

                string procName = "UPDATE portal_account_xref SET portal_id=-1,portal_username = 'invalid_' + portal_username,portal_userid = -1 WHERE portal_account_xref_id=@paxid";

                SqlCommand cmd = new SqlCommand(procName, Connection);

                cmd.Parameters.Add("@paxid", System.Data.SqlDbType.Int).Value=paxID;

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Matches by username, passed as a parameter, when one is given, and by the integer user
        /// id otherwise. Example: portalID 1, null username, id 42 gives "... WHERE portal_id=1 AND
        /// portal_userid=42". Only the first matching row is read.
        /// </summary>
        public ZenlefenPortalAccountRecord GetZenleFenPortalAccount(int portalID, int portalUserID, string portalUsername)
        {
            lock (LockObject)
            {
                ZenlefenPortalAccountRecord result = new ZenlefenPortalAccountRecord();
                result.PortalID = portalID;
                result.PortalUsername = portalUsername;
                result.PortalUserID = portalUserID;


                OpenDBIfNeeded();

                string procName = "SELECT account.account_id,user_name,password,passhash,portal_account_xref_id,portal_username,portal_userid,access_token FROM account JOIN portal_account_xref ON portal_account_xref.account_id = account.account_id WHERE portal_id=" + portalID;
                if (portalUsername != null)
                    procName += " AND portal_username=@username";
                else
                    procName += " AND portal_userid=" + portalUserID;
                DebugLastSQL = procName;

                SqlCommand cmd = new SqlCommand(procName, Connection);
                if (portalUsername != null)
                    cmd.Parameters.Add("@username", System.Data.SqlDbType.NVarChar).Value = portalUsername;
                SqlDataReader reader = cmd.ExecuteReader();

                try
                {
                    if (reader.Read())
                    {
                        // A found row replaces the record, so all fields, including
                        // PortalUsername, come from the database.
                        result = new ZenlefenPortalAccountRecord();
                        result.PortalID = portalID;
                        result.ZenlefenAccountID = reader.GetInt32(0);
                        result.ZenlefenUsername = reader.GetString(1);
                        // The password column is read with no NULL check, so a NULL there throws.
                        result.ZenlefenPassword = reader.GetString(2);
                        if (!reader.IsDBNull(3))
                        {

                            // GetBytes with a null buffer returns the field's length, which sizes
                            // the array. The second call then copies the bytes into it.
                            result.ZenlefenPasswordHash = new byte[reader.GetBytes(3, 0, null, 0, Int32.MaxValue)];
                            reader.GetBytes(3, 0, result.ZenlefenPasswordHash, 0, result.ZenlefenPasswordHash.Length);
                        }
                        result.PortalAccountXrefID = reader.GetInt32(4);
                        result.PortalUsername = reader.IsDBNull(5) ? null : reader.GetString(5);
                        result.PortalUserID = reader.GetInt32(6);
                        result.AccessToken = reader.IsDBNull(7) ? null : reader.GetString(7);
                        result.IsValid = true;
                    }
                }
                finally
                {
                    reader.Close();
                }

                return result;
            }
        }

        /// <summary>
        /// Stores the last access time, the access token and, in portal_info_1, the refresh token
        /// on the cross-reference row. The row is matched by its id plus the user id when that is
        /// non-zero, and by username otherwise. A mismatch updates nothing and raises no error.
        /// </summary>
        public void UpdatePortalAccess(ZenlefenPortalAccountRecord portalAccount)
        {
            lock (LockObject)
            {
                OpenDBIfNeeded();

                string procName = "UPDATE portal_account_xref SET last_access_date=@now,access_token=@token,portal_info_1=@info1 WHERE portal_account_xref_id=@paxid";
                if (portalAccount.PortalUserID != 0)
                    procName += " AND portal_userid=" + portalAccount.PortalUserID;
                else
                    procName += " AND portal_username=@username";

                SqlCommand cmd = new SqlCommand(procName, Connection);

                // Stored in UTC, unlike the local-time stamps written by Log.
                cmd.Parameters.Add("@now", System.Data.SqlDbType.DateTime).Value = DateTime.Now.ToUniversalTime();
                cmd.Parameters.Add("@token", System.Data.SqlDbType.NVarChar).Value = portalAccount.AccessToken == null ? System.Data.SqlTypes.SqlString.Null : portalAccount.AccessToken;
                cmd.Parameters.Add("@info1", System.Data.SqlDbType.NVarChar).Value = portalAccount.RefreshToken == null ? System.Data.SqlTypes.SqlString.Null : portalAccount.RefreshToken;
                cmd.Parameters.Add("@paxid", System.Data.SqlDbType.Int).Value = portalAccount.PortalAccountXrefID;
                if (portalAccount.PortalUserID == 0)
                    cmd.Parameters.Add("@username", System.Data.SqlDbType.NVarChar).Value = (object)portalAccount.PortalUsername ?? DBNull.Value;

                cmd.ExecuteNonQuery();
            }
        }


    }
}
