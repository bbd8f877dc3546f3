using System.IO;
using System.Linq;
using Xunit;

namespace Brarovo.Front.Api.TorvoNia.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void TemplateIsPutInPlaceWithTheHostsPaymentTypesAndIsNotConfigured()
        {
            var config = TorvoNiaConfig.Instance;
            var file = File.ReadAllText(Path.Combine(TestHost.Host.ConfigsDirectory, "Brarovo.Front.Api.TorvoNia.dll.config"));

            Assert.Contains(TestHost.Cash.Id.ToString(), file);
            Assert.Contains("<PaymentType>paidAmount</PaymentType>", file);
            Assert.Contains("<PaymentType>paidAmountCard</PaymentType>", file);
            Assert.False(config.IsConfigured());
            Assert.Equal(TorvoNiaConfig.TorvoNiaMode.Enabled, config.Mode);
            Assert.Equal(10000, config.DefaultOperationTimeout);
        }

        [Fact]
        public void PaymentTypesAreReadFromTheSetting()
        {
            TestHost.Set("PaymentTypes", TestHost.PaymentTypesXml((TestHost.Cash, "paidAmount"), (TestHost.Card, "partialAmount")));
            try
            {
                var types = TorvoNiaConfig.Instance.PaymentTypes;

                Assert.Equal(new[] { TestHost.Cash.Id, TestHost.Card.Id }, types.Select(t => t.Id));
                Assert.Equal("partialAmount", types[1].PaymentType);
                Assert.True(types[1].UseExtPos);
            }
            finally
            {
                TestHost.Set("PaymentTypes", "<PaymentTypes />");
            }
        }
    }
}
