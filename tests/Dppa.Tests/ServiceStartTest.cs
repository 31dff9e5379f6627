/*
 * Checks the running service in three ways: its status answer, the private ordering of database
 * tables by their references, and that queries still get an answer while another connection holds
 * a write transaction on the same database file.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Intel.Cysafen.Dppa.Contract;
using Intel.Cysafen.Dppa.Service;
using Intel.Cysafen.Dppa.Shared;
using Xunit;

namespace Intel.Cysafen.Dppa.Tests
{
    [Collection("Service")]
    public class ServiceStartTest
    {
        private readonly ServiceFixture fixture;
        public ServiceStartTest(ServiceFixture fixture) { this.fixture = fixture; }

        [Fact]
        public void QueryServiceStatusAnswersStartTimeAndSupportedPlatforms()
        {
            var status = fixture.Client.QueryServiceStatus();

            // One second of slack below the fixture's start time; both bounds are UTC.
            Assert.InRange(status.StartTime, fixture.StartedBefore.AddSeconds(-1), DateTime.UtcNow);
            // Eleven platforms in all, and Unidentified is not among them.
            Assert.Equal(11, status.SupportedPlatform.Length);
            Assert.Contains(CpuPlatform.TGLH, status.SupportedPlatform);
            Assert.DoesNotContain(CpuPlatform.Unidentified, status.SupportedPlatform);
        }

        [Fact]
        public void TablesAreCreatedAfterTheTablesTheyReference()
        {
            Func<string, Type> table = name => typeof(ServiceMain).Assembly.GetType("Intel.Cysafen.Dppa.Service.Core." + name);
            var rearrange = typeof(ServiceMain).GetMethod("RearrangeBuildOrder", BindingFlags.NonPublic | BindingFlags.Instance);

            // The tables go in reverse dependency order and must come back with each referenced
            // table before the tables that refer to it.
            var order = (Type[])rearrange.Invoke(new ServiceMain(), new object[] { new[] { table("ThermalTestExt"), table("SystemSettingExt"), table("SessionInformationExt") } });

            Assert.Equal(new[] { "SessionInformationExt", "SystemSettingExt", "ThermalTestExt" }, order.Select(type => type.Name));
        }

        [Fact]
        public void ServiceAnswersWhileAnotherConnectionWritesTheDatabase()
        {
            // as the log writer's connection does while it commits
            var path = Path.Combine(Utilities.GenStorageFolder(), "dppa.db");
            using (var writer = new SQLiteConnection(string.Format("Data Source={0};Enlist=False;", path)))
            using (var begin = new SQLiteCommand("BEGIN EXCLUSIVE;", writer))
            using (var commit = new SQLiteCommand("COMMIT;", writer))
            {
                writer.Open();
                // The exclusive transaction is held while the query runs on another task, and is
                // committed after a second.
                begin.ExecuteNonQuery();
                var query = Task.Run(() => fixture.Client.QuerySessions(Guid.NewGuid().ToString(), false));
                Thread.Sleep(1000);
                commit.ExecuteNonQuery();

                // A fresh GUID machine has no sessions, so the answer must be empty. Result
                // rethrows any exception from the task, which fails the test.
                Assert.Empty(query.Result);
            }
        }
    }
}
