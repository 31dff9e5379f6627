/*
 * Exercises the session lifecycle through the shared service client: registering a machine,
 * reading back its system information and overview, refusing duplicate or mismatched requests, and
 * closing sessions either directly or by force. Each test makes a fresh machine id with
 * Guid.NewGuid, so sessions left by other tests or earlier runs never match its queries. Each test
 * also closes its own sessions at the end. Checks on CurrentSession compare against a count read
 * just before the change, because other sessions may already be open.
 */
using System;
using System.Linq;
using Intel.Cysafen.Dppa.Contract;
using Xunit;

namespace Intel.Cysafen.Dppa.Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one at a time, and the CurrentSession checks depend
    /// on that, because a parallel test could open or close sessions between two reads.
    /// </summary>
    [Collection("Service")]
    public class SessionTests
    {
        private readonly ServiceFixture fixture;
        private IDppaService Client => fixture.Client;
        public SessionTests(ServiceFixture fixture) { this.fixture = fixture; }

        [Fact]
        public void RegisterMachineStoresSessionSystemInformationAndDefaultSetting()
        {
            var machineId = Guid.NewGuid().ToString();
            // The count is read before registering, so the assertion below checks for exactly one
            // more open session rather than for an absolute number.
            var openBefore = Client.QueryServiceStatus().CurrentSession;

            // The 15 comes back below both as ThermalCoolingCapability and as the PL1 of the
            // default setting that NewSetting builds.
            var session = fixture.Register(machineId, 15);

            Assert.Equal(machineId, session.MachineId);
            Assert.True(session.IsOpen);
            Assert.Equal(openBefore + 1, Client.QueryServiceStatus().CurrentSession);

            var info = Client.QuerySystemInformation(session.SessionId, machineId);
            Assert.Equal(ServiceFixture.SupportedCpuId, info.CpuId);
            Assert.Equal("Customer", info.Customer);
            Assert.Equal("ME 14", info.ME);
            Assert.Equal("1920 x 1080 @ 60 Hz", info.Panel);
            Assert.Equal(15, info.ThermalCoolingCapability);
            Assert.Equal(ServiceFixture.NewSetting(session.SessionId, 15), info.DefaultSystemSetting);

            var overview = Client.QuerySessionOverview(session.SessionId, machineId);
            Assert.Equal(machineId, overview.MachineId);
            Assert.Equal("ES", overview.SampleStage);
            // The maximum operable PL1 is expected to equal the PL2 of 25 that TatLog also writes.
            Assert.Equal(TatLog.Pl2, overview.MaxOperablePl1);
            // No thermal test has been uploaded yet, so the overview lists none.
            Assert.Empty(overview.ThermalTestOverviews);

            Client.CloseSession(session.SessionId, machineId);
        }

        [Fact]
        public void RegisterMachineRefusesAnOpenMachineAndAnUnsupportedCpu()
        {
            var machineId = Guid.NewGuid().ToString();
            var session = fixture.Register(machineId);

            // Fault returns the service error raised by the call. A second registration faults
            // while the machine's first session is still open.
            Assert.Equal(DppaServiceError.MachineAlreadyHasOpenSession, ServiceFixture.Fault(() => fixture.Register(machineId)));
            // family 6, model 0x9E, stepping 0: no supported platform
            Assert.Equal(DppaServiceError.CpuPlatformNotSupported, ServiceFixture.Fault(() => fixture.Register(Guid.NewGuid().ToString(), cpuId: "BFEBFBFF000906E0")));

            Client.CloseSession(session.SessionId, machineId);
        }

        [Fact]
        public void SessionWithoutStoredSystemInformationStillAnswersItsOverview()
        {
            var machineId = Guid.NewGuid().ToString();
            // the session is stored first; its system information fails to follow
            Assert.Equal(DppaServiceError.UnexpectedErrorOccurs, ServiceFixture.Fault(() => Client.RegisterMachine(null, ServiceFixture.SupportedCpuId, machineId,
                "Customer", "Project", "Clamshell", "ES", ServiceFixture.NewSetting(0, 15), 15)));
            // Single() proves that the failed registration still left exactly one open session for
            // this machine.
            var session = Client.QuerySessions(machineId, true).Single();

            var overview = Client.QuerySessionOverview(session.SessionId, machineId);
            Assert.Equal(machineId, overview.MachineId);
            // Without stored system information, the overview falls back to a null customer and a
            // zero maximum operable PL1.
            Assert.Null(overview.Customer);
            Assert.Equal(0, overview.MaxOperablePl1);
            // The session exists, yet the system information query reports it as not found.
            Assert.Equal(DppaServiceError.NoRequestedSessionFound, ServiceFixture.Fault(() => Client.QuerySystemInformation(session.SessionId, machineId)));

            Client.CloseSession(session.SessionId, machineId);
        }

        [Fact]
        public void SessionQueriesRefuseAnotherMachinesId()
        {
            var machineId = Guid.NewGuid().ToString();
            var session = fixture.Register(machineId);
            var other = Guid.NewGuid().ToString();

            // The session belongs to machineId, so pairing it with any other machine id is refused
            // for both queries.
            Assert.Equal(DppaServiceError.SessionAndMachineNotAligned, ServiceFixture.Fault(() => Client.QuerySystemInformation(session.SessionId, other)));
            Assert.Equal(DppaServiceError.SessionAndMachineNotAligned, ServiceFixture.Fault(() => Client.QuerySessionOverview(session.SessionId, other)));
            // int.MaxValue serves as a session id that no test registers.
            Assert.Equal(DppaServiceError.NoRequestedSessionFound, ServiceFixture.Fault(() => Client.QuerySessionOverview(int.MaxValue, machineId)));

            Client.CloseSession(session.SessionId, machineId);
        }

        [Fact]
        public void CloseSessionEndsTheOngoingSessionOnce()
        {
            var machineId = Guid.NewGuid().ToString();
            var first = fixture.Register(machineId);
            Client.CloseSession(first.SessionId, machineId);
            // Registering again succeeds because only an open session blocks it.
            var second = fixture.Register(machineId);

            // With true, QuerySessions returns open sessions only, so just the second session
            // appears.
            Assert.Equal(new[] { second.SessionId }, Client.QuerySessions(machineId, true).Select(s => s.SessionId));
            // With false, closed sessions are included. The sort keeps the check independent of
            // the returned order, and the expected sequence assumes the later session gets the
            // larger id.
            Assert.Equal(new[] { first.SessionId, second.SessionId }, Client.QuerySessions(machineId, false).Select(s => s.SessionId).OrderBy(id => id));

            Client.CloseSession(second.SessionId, machineId);
            Assert.Empty(Client.QuerySessions(machineId, true));
            Assert.False(Client.QuerySessions(machineId, false).Single(s => s.SessionId == second.SessionId).IsOpen);
            // A closed session cannot be closed a second time.
            Assert.Equal(DppaServiceError.SessionIsAlreadyClosed, ServiceFixture.Fault(() => Client.CloseSession(second.SessionId, machineId)));
        }

        [Fact]
        public void ForceCloseOldestSessionClosesTheOldestOpenSessionOnly()
        {
            var older = Guid.NewGuid().ToString();
            var younger = Guid.NewGuid().ToString();
            fixture.Register(older);
            var youngerSession = fixture.Register(younger);

            // sessions left open by earlier runs are older still: close until ours goes
            for (int open = Client.QueryServiceStatus().CurrentSession; open > 0 && Client.QuerySessions(older, true).Length > 0; open--)
            {
                // Each forced close must lower the open count by exactly one. The loop ends once
                // the older machine has no open session, or once the count reaches zero.
                Client.ForceCloseOldestSession();
                Assert.Equal(open - 1, Client.QueryServiceStatus().CurrentSession);
            }

            Assert.Empty(Client.QuerySessions(older, true));
            // The younger session was opened after the older one, so the forced closes stop before
            // reaching it.
            Assert.Single(Client.QuerySessions(younger, true));
            Client.CloseSession(youngerSession.SessionId, younger);
        }
    }
}
