using System;
using System.IO;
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
        public readonly string ConnectString;

        public StandIns()
        {
            SqlServerStub sqlServer = new SqlServerStub(Path.GetTempFileName(), 0, new[] { Root + "/src/tgmaster.sql", Root + "/stubs/example-data.sql" });
            ConnectString = "Server=127.0.0.1," + sqlServer.Port + ";Database=tgmaster;User Id=test;Password=test";
            SqlAccess._TgMasterDBAccessDev = new SqlAccess(ConnectString, false);
            SqlAccess.UseDevServer = true;
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
