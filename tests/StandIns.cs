using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;
using Zenlefen.PortalAccess.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenlefen.PortalAccess.Tests
{
    /// <summary>
    /// Starts the stand-ins of stubs/ on free ports, on a new SQLite file, and points the library at them
    /// </summary>
    public class StandIns
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// Path.Combine returns its second argument when that argument is rooted, so on Windows
        /// this is C:\temp\PortalAccess.log whatever the current directory.
        /// </summary>
        public static readonly string LogFile = Path.Combine(Directory.GetCurrentDirectory(), @"C:\temp\PortalAccess.log");
        public readonly string ConnectString;

        public StandIns()
        {
            SqlServerStub sqlServer = new SqlServerStub(Path.GetTempFileName(), 0, new[] { Root + "/src/tgmaster.sql", Root + "/stubs/example-data.sql" });
            ConnectString = "Server=127.0.0.1," + sqlServer.Port + ";Database=tgmaster;User Id=test;Password=test";
            SqlAccess._TgMasterDBAccessDev = new SqlAccess(ConnectString, false);
            SqlAccess.UseDevServer = true;

            // PortalServerStub needs a fixed port, so a free one is found by binding port 0 and
            // then releasing it.
            TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            int portalPort = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();
            PortalServerStub portalServer = new PortalServerStub(Root + "/stubs/example-accounts.txt", portalPort);
            AeriaPortal.TEST_API_SERVER = portalServer.Url.TrimEnd('/');
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
