/*
 * Sends both benchmark uploads through the hosted service and back. Each test registers a machine
 * under a fresh GUID so it gets its own session. It uploads text built inline and compressed the
 * way the client compresses files. Then it checks the parsed scores, the stored result, the
 * session overview and the error codes. Each test closes its session at the end.
 */
using System;
using System.Linq;
using System.Text;
using Intel.Cysafen.Dppa.Contract;
using Intel.Cysafen.Dppa.Shared;
using Xunit;

namespace Intel.Cysafen.Dppa.Tests
{
    [Collection("Service")]
    public class BenchmarkTests
    {
        private readonly ServiceFixture fixture;
        private IDppaService Client => fixture.Client;
        public BenchmarkTests(ServiceFixture fixture) { this.fixture = fixture; }

        private static byte[] Compressed(string text)
        {
            // UTF-8 bytes compressed with the same helper the client applies to file contents.
            return Utilities.Compress(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void CinebenchResultIsUploadedAndQueried()
        {
            var session = fixture.Register(Guid.NewGuid().ToString());
            // Two multiple-CPU lines and one single-CPU line. Only the multiple-CPU scores are
            // expected, 712.5 and the whole number 698, so Loop is 2.
            var log = "CINEBENCH R15.0\r\nRendering (Multiple CPU) : 712.5 pts\r\nRendering (Single CPU) : 160.1 pts\r\nRendering (Multiple CPU) : 698 pts\r\n";

            // the service reads the dotted scores alike where the decimal separator is a comma
            var uploaded = ServiceFixture.InCommaLocale(() => Client.UploadCinebenchResult(Compressed(log), session.SessionId, session.MachineId, ServiceFixture.NewSetting(session.SessionId, 17)));

            Assert.Equal(new[] { 712.5, 698 }, uploaded.Scores.Select(s => s.Value));
            var stored = Client.QueryCinebenchResult(uploaded.Id, session.MachineId);
            Assert.Equal(new[] { 712.5, 698 }, stored.Scores.Select(s => s.Value));
            // The setting sent with PL1 17 is stored with the result and appears again in the
            // overview.
            Assert.Equal(17, stored.SystemSetting.PowerSetting.MsrPl1);
            var overview = Client.QueryCinebenchOverview(session.SessionId, session.MachineId).Single();
            Assert.Equal(uploaded.Id, overview.Id);
            Assert.Equal(2, overview.Loop);
            Assert.Equal(17, overview.Setting.Pl1);
            // No upload has produced id int.MaxValue, so this query faults with the not-found
            // code.
            Assert.Equal(DppaServiceError.NoRequestedCinebenchResultFound, ServiceFixture.Fault(() => Client.QueryCinebenchResult(int.MaxValue, session.MachineId)));
            Client.CloseSession(session.SessionId, session.MachineId);
        }

        [Fact]
        public void Result3DMark11IsUploadedAndQueried()
        {
            var session = fixture.Register(Guid.NewGuid().ToString());
            var xml = "<?xml version=\"1.0\"?><benchmark><results><result>" +
                "<_3DMarkScore>P4567</_3DMarkScore><GraphicsScore>4321</GraphicsScore><PhysicsScore>6543</PhysicsScore><CombinedScore>3456</CombinedScore>" +
                "<GraphicsTest1_fps>21.5</GraphicsTest1_fps><GraphicsTest2_fps>22.5</GraphicsTest2_fps><GraphicsTest3_fps>23.5</GraphicsTest3_fps>" +
                "<GraphicsTest4_fps>24.5</GraphicsTest4_fps><PhysicsTest_fps>25.5</PhysicsTest_fps><CombinedTest_fps>26.5</CombinedTest_fps>" +
                "</result></results></benchmark>";

            var uploaded = ServiceFixture.InCommaLocale(() => Client.Upload3DMark11Result(Compressed(xml), session.SessionId, session.MachineId, ServiceFixture.NewSetting(session.SessionId, 17)));

            var stored = Client.Query3DMark11Result(uploaded.Id, session.MachineId).Scores.Single();
            // The leading letter of _3DMarkScore is dropped: P4567 is expected back as 4567.
            Assert.Equal(4567, stored.TotalScore);
            Assert.Equal(4321, stored.GraphicsScore);
            Assert.Equal(6543, stored.PhysicsScore);
            Assert.Equal(3456, stored.CombinedScore);
            // All six fps fields are nullable, and each is expected from its matching element.
            Assert.Equal(new double?[] { 21.5, 22.5, 23.5, 24.5, 25.5, 26.5 },
                new[] { stored.GraphicsTest1Fps, stored.GraphicsTest2Fps, stored.GraphicsTest3Fps, stored.GraphicsTest4Fps, stored.PhysicsTestFps, stored.CombinedTestFps });
            var overview = Client.QueryOverview3DMark11(session.SessionId, session.MachineId).Single();
            Assert.Equal(uploaded.Id, overview.Id);
            // One result element gives a loop count of 1.
            Assert.Equal(1, overview.Loop);

            // Unclosed XML and a document without the expected benchmark result both fault as not
            // valid, rather than giving an empty result.
            Assert.Equal(DppaServiceError.File3DMark11NotValid, ServiceFixture.Fault(() => Client.Upload3DMark11Result(Compressed("<benchmark>"), session.SessionId, session.MachineId, ServiceFixture.NewSetting(session.SessionId, 17))));
            Assert.Equal(DppaServiceError.File3DMark11NotValid, ServiceFixture.Fault(() => Client.Upload3DMark11Result(Compressed("<report><results /></report>"), session.SessionId, session.MachineId, ServiceFixture.NewSetting(session.SessionId, 17))));
            Assert.Equal(DppaServiceError.NoRequested3DMark11ResultFound, ServiceFixture.Fault(() => Client.Query3DMark11Result(int.MaxValue, session.MachineId)));
            Client.CloseSession(session.SessionId, session.MachineId);
        }
    }
}
