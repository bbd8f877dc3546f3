using System;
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
    
        [Theory]
        [InlineData("<TorvoNia><Host>127.0.0.9</Host><PaymentTypes><Item><Id>{0}</Id><UseExtPos>false</UseExtPos><PaymentType>partialAmount</PaymentType></Item></PaymentTypes><AfterCheque><doc><f0>{{$FiscalNumber}}</f0></doc></AfterCheque></TorvoNia>", "<doc>")]
        [InlineData("<configuration><ConnectionSettings><add key=\"Host\" value=\"127.0.0.9\" /></ConnectionSettings><paymentTypeInfos><add id=\"{0}\" useExtPos=\"false\" paymentType=\"partialAmount\" /></paymentTypeInfos></configuration>", "<PaymentType>partialAmount</PaymentType>")]
        public void OldSettingsFileIsMigratedIntoTheSettingsFile(string old, string migrated)
        {
            Assert.NotNull(TorvoNiaConfig.Instance);
            var configs = TestHost.Host.ConfigsDirectory;
            TestHost.Host.ConfigsDirectory = TestHost.NewFolder();
            try
            {
                var file = Path.Combine(TestHost.Host.ConfigsDirectory, "Brarovo.Front.Api.TorvoNia.dll.config");
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Brarovo.Front.Api.TorvoNia.dll.config"), file);
                File.WriteAllText(Path.Combine(TestHost.Host.ConfigsDirectory, "TorvoNia.front.config.xml"), string.Format(old, TestHost.Card.Id));

                TorvoNiaConfig.MigrateOldConfigIfNeeded();

                var text = File.ReadAllText(file);
                Assert.Contains("<value>127.0.0.9</value>", text);
                Assert.Contains(migrated, text);
                Assert.True(File.Exists(Path.Combine(TestHost.Host.ConfigsDirectory, "TorvoNia.front.config.xml.bak")));
            }
            finally
            {
                TestHost.Host.ConfigsDirectory = configs;
            }
        }
    }
}
