// Stand-in for the portal's OAuth and API server, a sign-in service that can't be had here:
// it signs in the accounts of a text file and answers the calls that AeriaPortal makes, gzip-compressed when asked.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace Zenlefen.PortalAccess.Stubs
{
    /// <summary>
    /// Stand-in for the portal's server: access tokens for login codes, and the user's profile, id and balance
    /// </summary>
    public class PortalServerStub
    {
        public readonly string Url;

        private readonly HttpListener Listener = new HttpListener();
        private readonly Dictionary<string, string[]> AccountsByCode = new Dictionary<string, string[]>();
        private readonly Dictionary<string, string[]> AccountsByToken = new Dictionary<string, string[]>();

        /// <summary>
        /// Reads the accounts (a line each: login code, user id, username, first name, balance) and listens on 127.0.0.1
        /// </summary>
        public PortalServerStub(string accountsFile, int port)
        {
            foreach (string line in File.ReadAllLines(accountsFile))
            {
                string[] account = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (account.Length == 5 && !line.StartsWith("#"))
                    AccountsByCode[account[0]] = account;
            }
            Url = "http://127.0.0.1:" + port + "/";
            Listener.Prefixes.Add(Url);
            Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context = Listener.GetContext();
                int status = 200;
                byte[] body = Encoding.UTF8.GetBytes(Answer(context.Request, ref status));
                if ((context.Request.Headers["Accept-Encoding"] ?? "").Contains("gzip"))
                {
                    MemoryStream compressed = new MemoryStream();
                    using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Compress))
                        gzip.Write(body, 0, body.Length);
                    body = compressed.ToArray();
                    context.Response.AddHeader("Content-Encoding", "gzip");
                }
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private string Answer(HttpListenerRequest request, ref int status)
        {
            if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/oauth/access_token")
            {
                NameValueCollection form;
                using (StreamReader reader = new StreamReader(request.InputStream))
                    form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                string[] account;
                // Client id and secret are not checked and a login code works any number of times
                // here; an OAuth 2 token endpoint rejects a client it cannot authenticate and
                // accepts each code only once.
                if (form["grant_type"] != "authorization_code" || !AccountsByCode.TryGetValue(form["code"] ?? "", out account))
                {
                    status = 400;
                    return "{\"error\":\"invalid_grant\"}";
                }
                string token = Guid.NewGuid().ToString("N");
                AccountsByToken[token] = account;
                return "{\"access_token\":\"" + token + "\",\"expires_in\":3600,\"token_type\":\"bearer\",\"refresh_token\":\"" + Guid.NewGuid().ToString("N") + "\"}";
            }

            string[] user;
            if (!AccountsByToken.TryGetValue(request.QueryString["access_token"] ?? "", out user))
            {
                status = 401;
                return "{\"error\":\"invalid token\"}";
            }
            switch (request.Url.AbsolutePath)
            {
                case "/services/v1/user/profile.json":
                    return "{\"username\":\"" + user[2] + "\",\"first_name\":\"" + user[3] + "\"}";
                case "/services/v1/user/uid.json":
                    foreach (string[] account in AccountsByCode.Values)
                    {
                        if (account[2] == request.QueryString["username"])
                            return "\"" + account[1] + "\"";
                    }
                    return "{\"error\":\"unknown user\"}";
                case "/services/v1/billing/balance.json":
                    return "{\"balance\":" + user[4] + "}";
            }
            status = 404;
            return "{\"error\":\"not found\"}";
        }
    }
}
