using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class DeviceIdentityTests
    {
        [Fact]
        public void UuidValidationRejectsPlaceholderPatterns()
        {
            // Only the first value is accepted; the others are shaped like filler, such as one
            // repeated digit or evenly stepped runs.
            Assert.True(Unit.IsValidUuid("6F9619FF-8B86-D011-B42D-00C04FC964FF"));
            Assert.False(Unit.IsValidUuid("03000200-0400-0500-0006-000700080009"));
            Assert.False(Unit.IsValidUuid("11111111-1111-1111-1111-111111111111"));
            Assert.False(Unit.IsValidUuid("12345678-90AB-4C3D-8E1F-A2B3C4D5E6F7"));
            Assert.False(Unit.IsValidUuid("A1B2C3D4-E5F6-4789-0ABC-DEF123456789"));
            Assert.False(Unit.IsValidUuid("B1C2D3E4-7890-ABCD-EF12-3456A7B8C9D0"));
        }
    }
}
