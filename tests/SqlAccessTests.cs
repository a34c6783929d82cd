/*
 * Integration tests of SqlAccess's reads and writes on the tgmaster data, sent by
 * System.Data.SqlClient to SqlServerStub through the dev connection that StandIns sets up. The
 * fixture, and so the SQLite file, is made once for the collection, so rows changed by
 * UpdatePortalAccess and DangerHackDeletePAX stay changed for the tests that run after them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Xunit;

namespace Zenlefen.PortalAccess.Tests
{
    [Collection("stand-ins")]
    public class SqlAccessTests
    {
        /// <summary>
        /// xUnit injects this from the collection fixture; only its connection string is used, to
        /// read columns directly.
        /// </summary>
        private readonly StandIns StandIns;

        public SqlAccessTests(StandIns standIns)
        {
            StandIns = standIns;
        }

        [Fact]
        public void ReadAllPortalsGivesNullForMissingURLs()
        {
            // Portal 2 has NULL URL columns, which must come back as null rather than as empty
            // strings.
            List<PortalDBRecord> portals = SqlAccess.TgMasterDBAccess.ReadAllPortals();

            Assert.Equal(2, portals.Count);
            Assert.Equal(1, portals[0].ID);
            Assert.Equal("Main portal", portals[0].Name);
            Assert.Equal("https://portal.example/logout", portals[0].Oauth_URL_Logout);
            Assert.Equal("Second portal", portals[1].Name);
            Assert.Null(portals[1].Oauth_URL_Browser_Login);
            Assert.Null(portals[1].Oauth_URL_Logout);
        }

        [Fact]
        public void GetZenleFenPortalAccountFindsByUserIDOrUsername()
        {
            ZenlefenPortalAccountRecord byID = SqlAccess.TgMasterDBAccess.GetZenleFenPortalAccount(1, 4242, null);
            Assert.True(byID.IsValid);
            Assert.Equal(1, byID.ZenlefenAccountID);
            Assert.Equal("alice", byID.ZenlefenUsername);
            Assert.Equal("alice-password", byID.ZenlefenPassword);
            Assert.Equal(new byte[] { 0xA1, 0xB2, 0xC3, 0xD4 }, byID.ZenlefenPasswordHash);
            Assert.Equal(1, byID.PortalAccountXrefID);
            Assert.Equal("alice_portal", byID.PortalUsername);

            // A user id of 0 with a username is expected to find the link by name, with the portal
            // user id filled in from the row.
            ZenlefenPortalAccountRecord byName = SqlAccess.TgMasterDBAccess.GetZenleFenPortalAccount(1, 0, "bob_portal");
            Assert.True(byName.IsValid);
            Assert.Equal(2, byName.ZenlefenAccountID);
            Assert.Equal(4343, byName.PortalUserID);
            Assert.Null(byName.ZenlefenPasswordHash);

            ZenlefenPortalAccountRecord noToken = SqlAccess.TgMasterDBAccess.GetZenleFenPortalAccount(2, 88, null);
            Assert.True(noToken.IsValid);
            Assert.Null(noToken.AccessToken);
        }

        [Fact]
        public void GetZenleFenPortalAccountWithNoLinkKeepsPortalFields()
        {
            // With no link a record is still returned, not valid, holding the portal id, user id
            // and username that were asked for.
            ZenlefenPortalAccountRecord record = SqlAccess.TgMasterDBAccess.GetZenleFenPortalAccount(1, 9999, "nobody");

            Assert.False(record.IsValid);
            Assert.Equal(1, record.PortalID);
            Assert.Equal(9999, record.PortalUserID);
            Assert.Equal("nobody", record.PortalUsername);
        }

        [Fact]
        public void UpdatePortalAccessWritesDateAndTokens()
        {
            ZenlefenPortalAccountRecord record = SqlAccess.TgMasterDBAccess.GetZenleFenPortalAccount(1, 4242, null);
            record.AccessToken = "new-token";
            record.RefreshToken = "new-refresh";
            SqlAccess.TgMasterDBAccess.UpdatePortalAccess(record);

            Assert.Equal("new-token", SqlAccess.TgMasterDBAccess.GetZenleFenPortalAccount(1, 4242, null).AccessToken);
            using (SqlConnection connection = new SqlConnection(StandIns.ConnectString))
            {
                connection.Open();
                // The refresh token is kept in portal_info_1. The date is read as a string because
                // SqlServerStub sends any column not typed INT or VARBINARY as nvarchar text, and
                // it is expected in UTC.
                SqlDataReader reader = new SqlCommand("SELECT portal_info_1,last_access_date FROM portal_account_xref WHERE portal_account_xref_id=1", connection).ExecuteReader();
                Assert.True(reader.Read());
                Assert.Equal("new-refresh", reader.GetString(0));
                Assert.InRange(DateTime.Parse(reader.GetString(1)), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
            }
        }

        [Fact]
        public void DangerHackDeletePAXUnlinksTheAccount()
        {
            Assert.True(SqlAccess.TgMasterDBAccess.GetZenleFenPortalAccount(2, 77, null).IsValid);

            SqlAccess.TgMasterDBAccess.DangerHackDeletePAX(3);

            Assert.False(SqlAccess.TgMasterDBAccess.GetZenleFenPortalAccount(2, 77, null).IsValid);
            Assert.Equal(2, SqlAccess.TgMasterDBAccess.GetZenleFenPortalAccount(-1, 0, "invalid_bob_second").ZenlefenAccountID);
        }

        [Fact]
        public void DevServerConnectionFailureThrows()
        {
            SqlAccess working = SqlAccess._TgMasterDBAccessDev;
            // Port 1 has no listener, and the three-second timeout keeps the failure quick. The
            // field is static and shared by the whole collection, so the finally block puts the
            // working connection back.
            SqlAccess._TgMasterDBAccessDev = new SqlAccess("Server=127.0.0.1,1;Database=tgmaster;User Id=test;Password=test;Connect Timeout=3", false);
            try
            {
                Assert.ThrowsAny<SqlException>(() => SqlAccess.TgMasterDBAccess.ReadAllPortals());
            }
            finally
            {
                SqlAccess._TgMasterDBAccessDev = working;
            }
        }
    }
}
