using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using Xunit;

namespace Zenlefen.PortalAccess.Tests
{
    [Collection("stand-ins")]
    public class SignInTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own portal object,
        /// with both flags set for the test servers.
        /// </summary>
        private readonly AeriaPortal Portal = new AeriaPortal("http://site.example", true, true);

        [Fact]
        public void CompleteLoginFindsTheLinkedAccount()
        {
            ZenlefenPortalAccountRecord record = Portal.CompleteLogin("code-alice", "http://site.example/portal/loginreturn.aspx", null, "http://site.example");

            Assert.True(record.IsValid);
            Assert.Equal(1, record.ZenlefenAccountID);
            Assert.Equal("alice_portal", record.PortalUsername);
            // The stub issues the access and refresh tokens as separate GUIDs in N format, hence
            // 32 lowercase hex digits each, and they differ.
            Assert.Matches("^[0-9a-f]{32}$", record.AccessToken);
            Assert.Matches("^[0-9a-f]{32}$", record.RefreshToken);
            Assert.NotEqual(record.AccessToken, record.RefreshToken);
            // The log file keeps lines from earlier tests, so only its last line, written by this
            // login, is checked.
            string[] log = File.ReadAllLines(StandIns.LogFile);
            Assert.EndsWith(": ID=4242, Profile=alice_portal, HZAcct=1", log[log.Length - 1]);
        }

        [Fact]
        public void CompleteLoginWithNoLinkIsNotValid()
        {
            ZenlefenPortalAccountRecord record = Portal.CompleteLogin("code-carol", null, null, null);

            Assert.False(record.IsValid);
            Assert.Equal("carol_portal", record.PortalUsername);
            string[] log = File.ReadAllLines(StandIns.LogFile);
            Assert.EndsWith(": ID=5151, Profile=carol_portal, HZAcct=<NONE>", log[log.Length - 1]);
        }

        [Fact]
        public void GetCurrencyBalanceReadsTheUsersBalance()
        {
            Assert.Equal(150, Portal.GetCurrencyBalance(Portal.GetAccessToken("code-alice", null, null, null)));
        }

        [Fact]
        public void PostSubmitterSendsByGetAndByPostWithCookies()
        {
            PostSubmitter post = new PostSubmitter(Portal.AccessTokenURL);
            post.Type = PostSubmitter.PostTypeEnum.Post;
            post.Cookies = new HttpCookieCollection();
            post.Cookies.Add(new HttpCookie("session", "abc"));
            post.PostItems.Add("grant_type", "authorization_code");
            post.PostItems.Add("code", "code-bob");
            // With the Post type the fields go in the body, where the stub's token handler reads
            // its form; the stub doesn't read cookies.
            string token = new AeriaAccessToken((Dictionary<string, string>)CommonPortal.ParseJSON(post.Post())).Token;

            PostSubmitter get = new PostSubmitter(Portal.APIServerURL + "/services/v1/user/uid.json");
            get.PostItems.Add("access_token", token);
            get.PostItems.Add("username", "bob_portal");
            // The stub answers uid.json with a bare JSON string, so the raw body keeps its quotes.
            Assert.Equal("\"4343\"", get.Post());
        }

        [Fact]
        public void UnknownLoginCodeOrUsernameFails()
        {
            WebException refused = Assert.Throws<WebException>(() => Portal.GetAccessToken("no-such-code", null, null, null));
            Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)refused.Response).StatusCode);

            AeriaAccessToken token = Portal.GetAccessToken("code-alice", null, null, null);
            Assert.Equal("No ID", Assert.Throws<Exception>(() => Portal.GetUserID(token, "nobody")).Message);
        }
    }
}
