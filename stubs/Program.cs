// Starts the stand-ins of stubs/ on 127.0.0.1 and runs until it is stopped.
using System;
using System.Linq;
using System.Threading;

namespace Zenlefen.PortalAccess.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Stubs.exe SQLITE_FILE ACCOUNTS_FILE SQL_FILE...");
                Environment.Exit(2);
            }
            SqlServerStub sqlServer = new SqlServerStub(args[0], 14330, args.Skip(2));
            PortalServerStub portalServer = new PortalServerStub(args[1], 8081);
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + sqlServer.Port);
            Console.WriteLine("portal stand-in on " + portalServer.Url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
