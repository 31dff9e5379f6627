/*
 * Checks equality and hashing of SystemSetting and PowerSetting. Small PL1 differences,
 * participant order and cloning keep settings equal, while a change to any one of the listed
 * fields makes them differ. No service is needed, so the class is outside the Service collection.
 */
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
            // A PL1 off by 0.00001 in this copy still compares equal.
            var same = ServiceFixture.NewSetting(3, 15.00001);
            same.DptfSetting.Participants.Reverse();
            Assert.True(setting == same);
            Assert.Equal(setting.GetHashCode(), ((SystemSetting)setting.Clone()).GetHashCode());
            // equal settings find each other as keys; a rounding error just below a step still equals the step
            var power = new PowerSetting { MsrPl1 = 15, TccOffset = 5 };
            foreach (var near in new[] { 15.00001, 14.99999999 })
            {
                var other = new PowerSetting { MsrPl1 = near, TccOffset = 5 };
                Assert.True(power == other);
                Assert.Equal(power.GetHashCode(), other.GetHashCode());
            }

            // Each variant differs from setting in one way: PL1 off by 0.001, MMIO PL1 unset, a
            // participant scope, an added PSVT, a fan speed, or session id 4.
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
