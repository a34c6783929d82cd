// The library's example: the site's login return page, run against the stand-ins of stubs/ on 127.0.0.1.
using System;

namespace Zenlefen.PortalAccess.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            AeriaPortal.TEST_API_SERVER = "http://127.0.0.1:8081";
            SqlAccess._TgMasterDBAccessDev = new SqlAccess("Server=127.0.0.1,14330;Database=tgmaster;User Id=site;Password=site", false);
            // With UseDevServer set, TgMasterDBAccess below goes through the _TgMasterDBAccessDev
            // connection made just before, as the tests' swap of that field shows.
            SqlAccess.UseDevServer = true;

            // Both flags true select the test servers; the first argument is the site root that
            // the sign-in redirect returns to.
            AeriaPortal portal = new AeriaPortal("http://localhost", true, true);
            Console.WriteLine("Sign-in dialog: " + portal.AuthDialogURL);

            foreach (string loginCode in args)
            {
                ZenlefenPortalAccountRecord record = portal.CompleteLogin(loginCode, null, null, null);
                // A record without a linked site account still carries the portal user's id and
                // name, so those are printed and no tokens are stored.
                if (!record.IsValid)
                {
                    Console.WriteLine(loginCode + ": portal user " + record.PortalUserID + " (" + record.PortalUsername + ") has no linked site account");
                    continue;
                }
                Console.WriteLine(loginCode + ": site account " + record.ZenlefenAccountID + " (" + record.ZenlefenUsername + ") for portal user " + record.PortalUserID + " (" + record.PortalUsername + ")");
                SqlAccess.TgMasterDBAccess.UpdatePortalAccess(record);
                Console.WriteLine("  balance: " + portal.GetCurrencyBalance(new AeriaAccessToken { Token = record.AccessToken }));
            }

            foreach (PortalDBRecord p in SqlAccess.TgMasterDBAccess.ReadAllPortals())
                Console.WriteLine("Portal " + p.ID + ": " + p.Name + ", logout " + (p.Oauth_URL_Logout ?? "none"));
        }
    }
}
