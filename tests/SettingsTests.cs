/*
 * Checks how TorvoNiaConfig creates, reads and repairs its settings file in the host's configs
 * folder, and how it migrates an old settings file into that file. Tests that write files swap
 * Host.ConfigsDirectory for a fresh folder and put it back in finally, because every test shares
 * the one static host. Tests that change settings through TestHost.Set also restore them. The
 * plug-in's template is read from the test's base directory.
 */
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
            // Reading Instance has already put the template in the configs folder, filled in with
            // the host's payment types.
            var config = TorvoNiaConfig.Instance;
            var file = File.ReadAllText(Path.Combine(TestHost.Host.ConfigsDirectory, "Brarovo.Front.Api.TorvoNia.dll.config"));

            Assert.Contains(TestHost.Cash.Id.ToString(), file);
            // Default mappings: cash gets paidAmount and card gets paidAmountCard.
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
                // PaymentTypesXml writes UseExtPos true for every item.
                Assert.True(types[1].UseExtPos);
            }
            finally
            {
                // Restores the empty PaymentTypes element that the template holds.
                TestHost.Set("PaymentTypes", "<PaymentTypes />");
            }
        }
    
        [Fact]
        public void TextSettingIsReadUnescaped()
        {
            // Set assigns inner XML, so the entity becomes a plain & in the setting's text.
            TestHost.Set("CashierPin", "12&amp;34");
            try
            {
                Assert.Equal("12&34", TorvoNiaConfig.Instance.CashierPin);
            }
            finally
            {
                // Reset puts back every setting changed through Set.
                TestHost.Reset();
            }
        }

        [Theory]
        [InlineData("&lt;PaymentTypes&gt;&lt;Item&gt;&lt;Id&gt;{0}&lt;/Id&gt;&lt;UseExtPos&gt;false&lt;/UseExtPos&gt;&lt;PaymentType&gt;prePaymentAmount&lt;/PaymentType&gt;&lt;/Item&gt;&lt;/PaymentTypes&gt;")]
        [InlineData("<PaymentTypes><Item><Id>{0}</Id><UseExtPos>false</UseExtPos><PaymentType>prePaymentAmount</PaymentType></Item><Item><Id>{0}</Id></Item><Item /><Item /></PaymentTypes>")]
        public void StoredPaymentTypesAreKeptWhenEscapedOrRepeated(string stored)
        {
            var configs = TestHost.Host.ConfigsDirectory;
            TestHost.Host.ConfigsDirectory = TestHost.NewFolder();
            try
            {
                var file = Path.Combine(TestHost.Host.ConfigsDirectory, "Brarovo.Front.Api.TorvoNia.dll.config");
                var template = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Brarovo.Front.Api.TorvoNia.dll.config"));
                // The stored list goes where the template has an empty PaymentTypes element.
                File.WriteAllText(file, template.Replace("<PaymentTypes />", string.Format(stored, TestHost.Card.Id)));

                // Loading rewrites the file: the escaped list comes back as markup, and in the
                // repeated case the first item's mapping is still there.
                Assert.NotNull(new TorvoNiaConfig());

                Assert.Contains("<PaymentType>prePaymentAmount</PaymentType>", File.ReadAllText(file));
            }
            finally
            {
                TestHost.Host.ConfigsDirectory = configs;
            }
        }

        [Theory]
        [InlineData("<TorvoNia><Host>127.0.0.9</Host><PaymentTypes><Item><Id>{0}</Id><UseExtPos>false</UseExtPos><PaymentType>partialAmount</PaymentType></Item></PaymentTypes><AfterCheque><doc><f0>{{$FiscalNumber}}</f0></doc></AfterCheque></TorvoNia>", "<doc>")]
        [InlineData("<configuration><ConnectionSettings><add id=\"Host\" name=\"127.0.0.9\" /></ConnectionSettings></configuration>", "<value>127.0.0.9</value>")]
        [InlineData("<configuration><ConnectionSettings><add key=\"Host\" value=\"127.0.0.9\" /></ConnectionSettings><paymentTypeInfos><add id=\"{0}\" useExtPos=\"false\" paymentType=\"partialAmount\" /></paymentTypeInfos></configuration>", "<PaymentType>partialAmount</PaymentType>")]
        public void OldSettingsFileIsMigratedIntoTheSettingsFile(string old, string migrated)
        {
            // Instance is built while the shared configs folder is still in place.
            Assert.NotNull(TorvoNiaConfig.Instance);
            var configs = TestHost.Host.ConfigsDirectory;
            TestHost.Host.ConfigsDirectory = TestHost.NewFolder();
            try
            {
                var file = Path.Combine(TestHost.Host.ConfigsDirectory, "Brarovo.Front.Api.TorvoNia.dll.config");
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Brarovo.Front.Api.TorvoNia.dll.config"), file);
                File.WriteAllText(Path.Combine(TestHost.Host.ConfigsDirectory, "TorvoNia.front.config.xml"), string.Format(old, TestHost.Card.Id));

                // Migration carries the old host and payment settings into the template file and
                // keeps the old file with a .bak suffix.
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
