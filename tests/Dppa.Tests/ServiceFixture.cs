/*
 * Hosts the service in the test process and opens one channel to it, shared by every test in the
 * Service collection. xUnit creates the fixture once for that collection and runs its tests one
 * after another. Construction fails if the service doesn't start. Static helpers build the data
 * and settings the tests send, switch the decimal culture around a call, and unwrap service
 * faults.
 */
using System;
using System.Globalization;
using System.ServiceModel;
using Intel.Cysafen.Dppa.Contract;
using Intel.Cysafen.Dppa.Service;
using Xunit;

namespace Intel.Cysafen.Dppa.Tests
{
    // Starts the service once, as Program does, and hands out a net.tcp client to it.
    public sealed class ServiceFixture : IDisposable
    {
        // family 6, model 0x8E, stepping 0x0C: Cometlake U4/U2
        public const string SupportedCpuId = "BFEBFBFF000806EC";

        private readonly ServiceMain service = new ServiceMain();
        private readonly ChannelFactory<IDppaService> factory;

        /// <summary>
        /// Field initialisers run before the constructor body, so this time comes before
        /// StartService and is a lower bound for the reported start time.
        /// </summary>
        public DateTime StartedBefore { get; } = DateTime.UtcNow;
        public IDppaService Client { get; }

        public ServiceFixture()
        {
            Assert.True(service.StartService());
            factory = new ChannelFactory<IDppaService>(DppaContract.GetNonSecureNetTcpBinding(), "net.tcp://localhost:58888");
            Client = factory.CreateChannel();
        }

        public static SystemData NewSystemData()
        {
            return new SystemData
            {
                Processor = "CPU", Memory = "16GB", Panel = "1920 x 1080 @ 60 Hz", Storage = "SSD", BIOS = "BIOS 1.0",
                ME = "ME 14", MCU = "BGA", IGfxVersion = "27.20", ChipsetVersion = "10.1", DptfVersion = "8.7", OS = "Windows 10"
            };
        }

        // The setting a tuning run carries: its power limits, with the TCPU and the chosen participant.
        public static SystemSetting NewSetting(int sessionId, double pl1)
        {
            var setting = new SystemSetting { SessionId = sessionId };
            setting.PowerSetting.MsrPl1 = pl1;
            setting.PowerSetting.MmioPl1 = pl1;
            setting.PowerSetting.MsrPl2 = TatLog.Pl2;
            setting.PowerSetting.MmioPl2 = TatLog.Pl2;
            setting.PowerSetting.TccOffset = TatLog.TccOffset;
            setting.DptfSetting.Participants.Add(new DptfParticipant(0, "TCPU", "\\_SB_.PCI0.TCPU"));
            setting.DptfSetting.Participants.Add(new DptfParticipant(1, TatLog.Participant, "\\_SB_.PCI0.LPCB.EC0.SEN1"));
            return setting;
        }

        public Session Register(string machineId, double thermalCoolingCapability = 15, string cpuId = SupportedCpuId)
        {
            // The capability also becomes the default PL1, with session id 0 since no session
            // exists yet. Register(id) gives 15 for both.
            return Client.RegisterMachine(NewSystemData(), cpuId, machineId, "Customer", "Project", "Clamshell", "ES",
                NewSetting(0, thermalCoolingCapability), thermalCoolingCapability);
        }

        // Calls the service as from a machine whose decimal separator is a comma.
        public static T InCommaLocale<T>(Func<T> call)
        {
            var culture = CultureInfo.DefaultThreadCurrentCulture;
            // DefaultThreadCurrentCulture is a process-wide default, not this thread's culture.
            // The finally restores the previous value even when the call throws.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                return call();
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }
        }

        public static DppaServiceError Fault(Action call)
        {
            // Assert.Throws requires this exact exception type and returns it, so tests can
            // compare its code to a DppaServiceError member.
            var fault = Assert.Throws<FaultException<DppaServiceError>>(call);
            return fault.Detail;
        }

        public void Dispose()
        {
            // The client channel is aborted first, so no connection is open while the service
            // stops.
            factory.Abort();
            service.StopService();
            service.Dispose();
        }
    }

    /// <summary>
    /// Binds the collection name used by the test classes to this fixture.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
