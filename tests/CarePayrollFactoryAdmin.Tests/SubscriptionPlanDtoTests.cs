/*
 * Unit test expecting a plan's effective price to be its annual price when one is set, and its
 * plain price when the annual price is zero.
 */
using Xunit;

namespace CarePayrollFactoryAdmin.Tests
{
    public class SubscriptionPlanDtoTests
    {
        [Fact]
        public void EffectivePrice_TakesAnnualPrice_ElseFallsBackToLegacyPrice()
        {
            var starter = new SubscriptionPlanDto { PriceAnnual = 250000m, Price = 99m };
            // With an annual price of zero, the expected result is 1200000 from Price.
            var enterprise = new SubscriptionPlanDto { PriceAnnual = 0m, Price = 1200000m };

            Assert.Equal(250000m, starter.EffectivePrice);
            Assert.Equal(1200000m, enterprise.EffectivePrice);
        }
    }
}
