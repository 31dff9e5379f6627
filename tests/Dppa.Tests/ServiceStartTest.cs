using System;
using Intel.Cysafen.Dppa.Contract;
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

            Assert.InRange(status.StartTime, fixture.StartedBefore.AddSeconds(-1), DateTime.UtcNow);
            Assert.Equal(11, status.SupportedPlatform.Length);
            Assert.Contains(CpuPlatform.TGLH, status.SupportedPlatform);
            Assert.DoesNotContain(CpuPlatform.Unidentified, status.SupportedPlatform);
        }
    }
}
