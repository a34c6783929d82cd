using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using Zenlefen.PortalAccess;

namespace Zenlefen.PortalAccess.Tests
{
    public class PortalTests
    {
        [Fact]
        public void UrlsFollowServerModeAndDevFlag()
        {
            AeriaPortal test = new AeriaPortal("http://site.example", true, true);
            AeriaPortal main = new AeriaPortal("http://site.example", false, false);

            Assert.Equal(AeriaPortal.TEST_WEB_SERVER + "/dialog/oauth?response_type=code&state=aeria_dev_xx&theme=api_ignite&redirect_uri=http://site.example/portal/loginreturn.aspx&client_id=" + test.ClientID, test.AuthDialogURL);
            Assert.StartsWith(AeriaPortal.MAIN_WEB_SERVER + "/dialog/oauth?response_type=code&state=aeria_xx&", main.AuthDialogURL);
            Assert.Equal(AeriaPortal.TEST_API_SERVER + "/oauth/access_token", test.AccessTokenURL);
            Assert.Equal(AeriaPortal.MAIN_API_SERVER + "/oauth/access_token", main.AccessTokenURL);
            Assert.Equal("/logout", new Uri(main.LogoutURL).AbsolutePath);
            Assert.Equal(AeriaPortal.MAIN_WEB_SERVER + "/logout", main.LogoutURL);
            // Only the instance with both flags true carries sign-in dialog credentials.
            Assert.NotNull(test.AuthDialogUsername);
            Assert.NotNull(test.AuthDialogPassword);
            Assert.Null(main.AuthDialogUsername);
            Assert.Null(main.AuthDialogPassword);
        }

        [Fact]
        public void ParseJSONGivesDictionaryListOrString()
        {
            Dictionary<string, string> flat = Assert.IsType<Dictionary<string, string>>(CommonPortal.ParseJSON("{\"username\":\"alice\", \"balance\":150}"));
            Assert.Equal("alice", flat["username"]);
            // A JSON number comes back as its text.
            Assert.Equal("150", flat["balance"]);

            // An object nested in an object gives a list of two dictionaries, with the inner
            // object's fields in the second.
            List<Dictionary<string, string>> nested = Assert.IsType<List<Dictionary<string, string>>>(CommonPortal.ParseJSON("{\"user\":{\"username\":\"alice\",\"first_name\":\"Alice\"}}"));
            Assert.Equal(2, nested.Count);
            Assert.Equal("Alice", nested[1]["first_name"]);

            Assert.Equal("4242", CommonPortal.ParseJSON("\"4242\""));
        }

        [Fact]
        public void LogAndLogExceptionAppendDatedLines()
        {
            // The log file is shared with the sign-in tests, so it is deleted first to make the
            // two lines written here its first lines.
            File.Delete(StandIns.LogFile);

            CommonPortal.Log("first line");
            CommonPortal.LogException("second", new InvalidOperationException("broken"));

            string[] lines = File.ReadAllLines(StandIns.LogFile);
            Assert.EndsWith(": first line", lines[0]);
            Assert.True(DateTime.TryParse(lines[0].Substring(0, lines[0].Length - ": first line".Length), out _));
            Assert.EndsWith(": second", lines[1]);
            Assert.StartsWith("System.InvalidOperationException: broken", lines[2]);
        }
    }
}
