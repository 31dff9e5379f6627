using Intel.Cysafen.Dppa.Contract;
using Xunit;

namespace Intel.Cysafen.Dppa.Tests
{
    public class ContractTests
    {
        [Fact]
        public void SystemSettingEqualityComparesValuesNotParticipantOrder()
        {
            var setting = ServiceFixture.NewSetting(3, 15);
            var same = ServiceFixture.NewSetting(3, 15.00001);
            same.DptfSetting.Participants.Reverse();
            Assert.True(setting == same);
            Assert.Equal(setting.GetHashCode(), ((SystemSetting)setting.Clone()).GetHashCode());

            var otherPl1 = ServiceFixture.NewSetting(3, 15.001);
            var unsetPl1 = ServiceFixture.NewSetting(3, 15);
            unsetPl1.PowerSetting.MmioPl1 = null;
            var otherScope = ServiceFixture.NewSetting(3, 15);
            otherScope.DptfSetting.Participants[1].AcpiScope = "\\_SB_.SEN2";
            var withPsvt = ServiceFixture.NewSetting(3, 15);
            withPsvt.DptfSetting.PsvtSettings.Add(new DptfPsvtSetting { Source = withPsvt.DptfSetting.Participants[0], Destination = withPsvt.DptfSetting.Participants[1] });
            var withFan = ServiceFixture.NewSetting(3, 15);
            withFan.FanSpeed = 50;
            foreach (var other in new[] { otherPl1, unsetPl1, otherScope, withPsvt, withFan, ServiceFixture.NewSetting(4, 15) })
                Assert.True(setting != other);
        }
    }
}
