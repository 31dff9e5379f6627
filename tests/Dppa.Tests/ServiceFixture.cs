using System;
using System.ServiceModel;
using Intel.Cysafen.Dppa.Contract;
using Intel.Cysafen.Dppa.Service;
using Xunit;

namespace Intel.Cysafen.Dppa.Tests
{
    // Starts the service once, as Program does, and hands out a net.tcp client to it.
    public sealed class ServiceFixture : IDisposable
    {
        private readonly ServiceMain service = new ServiceMain();
        private readonly ChannelFactory<IDppaService> factory;

        public DateTime StartedBefore { get; } = DateTime.UtcNow;
        public IDppaService Client { get; }

        public ServiceFixture()
        {
            Assert.True(service.StartService());
            factory = new ChannelFactory<IDppaService>(DppaContract.GetNonSecureNetTcpBinding(), "net.tcp://localhost:58888");
            Client = factory.CreateChannel();
        }

        public void Dispose()
        {
            factory.Abort();
            service.StopService();
            service.Dispose();
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
