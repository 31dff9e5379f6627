/*
 * Drives thermal tuning through the service: uploading compressed TatLog logs to a session, asking
 * for the next PL1 to test, reading progress, and calculating DPTF parameters from the stored
 * tests. Upload and Suggest fix every argument a test does not vary, so each test reads as a
 * sequence of uploads followed by the suggestions or faults they lead to. The expected numbers
 * follow from TatLog's shapes: skin at 30 + PL1 after 600 s, sensor at idle + PL1 after 300 s, and
 * a PL2 of 25.
 */
using System;
using System.Linq;
using Intel.Cysafen.Dppa.Contract;
using Intel.Cysafen.Dppa.Shared;
using Xunit;

namespace Intel.Cysafen.Dppa.Tests
{
    [Collection("Service")]
    public class ThermalTests
    {
        private const double TestTemperature = 25;
        private const double TuningPrecision = 1;
        private const double StepSize = 0.5;
        private readonly ServiceFixture fixture;
        private IDppaService Client => fixture.Client;
        public ThermalTests(ServiceFixture fixture) { this.fixture = fixture; }

        private ThermalTest Upload(Session session, double pl1, bool hitTcc, string omit = null, double testTemperature = TestTemperature, double sensorIdle = 40)
        {
            // The log is compressed before upload. The attached setting uses the same pl1 as the
            // log, and 7200 is the workload length passed with it.
            return Client.UploadThermalTest(Utilities.Compress(TatLog.Make(pl1, hitTcc, testTemperature, omit, sensorIdle)), session.SessionId, session.MachineId,
                ServiceFixture.NewSetting(session.SessionId, pl1), TatLog.SkinChannel, TatLog.AmbientChannel, testTemperature, TatLog.IdleSecond, 7200);
        }

        private ThermalTestSetting Suggest(Session session, double maxSearchPower = 0, bool fastMode = false, double testTemperature = TestTemperature)
        {
            return Client.GetThermalTestSuggestion(session.SessionId, session.MachineId, TatLog.Participant, testTemperature, TuningPrecision, maxSearchPower, fastMode);
        }

        [Fact]
        public void UploadedThermalTestIsAnalysedStoredAndQueried()
        {
            var session = fixture.Register(Guid.NewGuid().ToString());

            var uploaded = Upload(session, 15, false);

            // The workload is expected to start at row 300, where TatLog's package power jumps.
            Assert.Equal(TatLog.IdleSecond, uploaded.WorkloadStartIndex);
            Assert.False(uploaded.HitTcc);
            Assert.True(uploaded.AmbientIsStable);
            // The average uses only the workload rows, where package power equals pl1.
            Assert.Equal(15, uploaded.WorkloadAveragePower, 6);
            Assert.Equal(30, uploaded.PreworkloadSkinTemperature, 6);
            // The skin reaches 30 + 15 = 45 after 600 of the 2700 workload rows, and the check
            // allows one decimal of tolerance.
            Assert.Equal(45, uploaded.WorkloadSkinTemperature, 1);
            var stored = Client.QueryThermalTest(uploaded.Id, session.MachineId);
            Assert.Equal(TestTemperature, stored.TestTemperature);
            Assert.Equal(uploaded.WorkloadSkinBalanceIndex, stored.WorkloadSkinBalanceIndex);
            Assert.Equal(15, stored.SystemSetting.PowerSetting.MsrPl1);
            var overview = Client.QueryThermalTestOverview(session.SessionId, session.MachineId).Single();
            Assert.True(overview.Valid);
            Assert.Equal(15, overview.Setting.Pl1);
            Assert.Equal(TestTemperature, overview.TestTemperature);

            // A log without package power is refused as not valid.
            Assert.Equal(DppaServiceError.ThermalTestFileNotValid, ServiceFixture.Fault(() => Upload(session, 17, false, "Power-Package Power(Watts)")));
            Assert.Equal(DppaServiceError.NoRequestedThermalTestFound, ServiceFixture.Fault(() => Client.QueryThermalTest(int.MaxValue, session.MachineId)));
            Client.CloseSession(session.SessionId, session.MachineId);
        }

        [Fact]
        public void TuningRunSearchesPl1AndCalculatesDptfParameters()
        {
            var session = fixture.Register(Guid.NewGuid().ToString(), 15);
            // With no tests uploaded, progress is 0.
            Assert.Equal(0, Client.GetTotalThermalTestProgress(session.SessionId, session.MachineId, TestTemperature, TuningPrecision, 0));

            // first the thermal cooling capability, then halfway to the maximum operable PL1 (PL2 = 25),
            // then between the highest PL1 without TCC and the lowest with it
            var hitsTccFrom = 18;
            // The 20 W and 18 W uploads hit TCC, while 15 W and 17 W do not. With 17 and 18 one
            // TuningPrecision apart, the search ends after four tests.
            var suggested = new[] { 15.0, 20, 17, 18 };
            foreach (var pl1 in suggested)
            {
                var suggestion = Suggest(session);
                Assert.Equal(pl1, suggestion.Pl1);
                // Every suggestion asks for 5400 s idle and 7200 s workload.
                Assert.Equal(5400, suggestion.IdleSecond);
                Assert.Equal(7200, suggestion.WorkloadSecond);
                Assert.Equal(TestTemperature, suggestion.TestTemperature);
                Upload(session, pl1, pl1 >= hitsTccFrom);
            }
            // The integer division gives 400 / 3 = 133, so progress may exceed 100.
            Assert.Equal(4 * 100 / 3, Client.GetTotalThermalTestProgress(session.SessionId, session.MachineId, TestTemperature, TuningPrecision, 0));
            // Once the search is finished, no further suggestion is given.
            Assert.Null(Suggest(session));

            // the 15 W and 17 W tests idle alike: there is no warning to ignore
            var dptf = Client.CalculateDptfParameters(session.SessionId, session.MachineId, TatLog.Participant, TestTemperature, StepSize, false);
            // Only the 15 W and 17 W tests ran without TCC, so they bound the PL1 range.
            Assert.Equal(15, dptf.MinPl1);
            Assert.Equal(17, dptf.MaxPl1);
            var psvt = dptf.PsvtSettings.Single();
            Assert.Equal("TCPU", psvt.Source.Name);
            Assert.Equal(TatLog.Participant, psvt.Destination.Name);
            Assert.Equal(StepSize, psvt.StepSize);
            // the 15 W sensor settles near 55 °C; the 17 W test passes it (and the 15 W skin, 45 °C) earlier
            Assert.InRange(psvt.PassiveTemp, 54.8, 55);
            // The sample period is only checked to lie within a range.
            Assert.InRange(psvt.SamplePeriod, 170, 180);
            Client.CloseSession(session.SessionId, session.MachineId);
        }

        [Fact]
        public void DptfParametersWarnOfTestsThatIdleAtOtherSensorTemperatures()
        {
            var session = fixture.Register(Guid.NewGuid().ToString(), 15);
            Upload(session, 15, false);
            // This upload's sensor idles at 45 instead of 40, which is what the calculation
            // refuses.
            Upload(session, 17, false, sensorIdle: 45);

            Assert.Equal(DppaServiceError.ThermalTestPreworkloadSensorTemperatureNotAligned,
                ServiceFixture.Fault(() => Client.CalculateDptfParameters(session.SessionId, session.MachineId, TatLog.Participant, TestTemperature, StepSize, false)));
            Client.CloseSession(session.SessionId, session.MachineId);
        }

        [Fact]
        public void SuggestionKeepsToItsTemperatureAndSearchLimit()
        {
            var session = fixture.Register(Guid.NewGuid().ToString(), 15);
            Upload(session, 15, false, testTemperature: 35);
            // The 35 °C test does not count toward the 25 °C search, so 15 is suggested again.
            Assert.Equal(15, Suggest(session).Pl1);
            Assert.Equal(DppaServiceError.ThermalTestPowerSettingNotValid,
                ServiceFixture.Fault(() => Client.CalculateDptfParameters(session.SessionId, session.MachineId, TatLog.Participant, 35, StepSize, true)));

            Upload(session, 15, false);
            // a search limit within one step of the cooling capability takes that one test
            Assert.Equal(100, Client.GetTotalThermalTestProgress(session.SessionId, session.MachineId, TestTemperature, TuningPrecision, 15.5));
            // halfway to PL2 would be 20: the search stops at maxSearchPower; fast mode runs the workload until the skin settled
            var suggestion = Suggest(session, 18, true);
            // The suggestion stops at the 18 passed as maxSearchPower.
            Assert.Equal(18, suggestion.Pl1);
            // In fast mode the workload is about 600 s, matching how long TatLog's skin takes to
            // settle.
            Assert.InRange(suggestion.WorkloadSecond, 500, 600);
            Assert.Equal(5400, suggestion.IdleSecond);
            Client.CloseSession(session.SessionId, session.MachineId);
        }
    }
}
