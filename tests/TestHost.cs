using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Api.TorvoNia.Tests
{
    /// <summary>
    /// The in-memory host that every test runs behind, with its folders in a fresh temporary folder,
    /// and the settings of this test domain, read from the plug-in's template.
    /// </summary>
    internal static class TestHost
    {
        public static readonly PaymentType Cash = new PaymentType { Id = Guid.NewGuid(), Name = "Наличные", Kind = PaymentTypeKind.Cash };
        public static readonly PaymentType Card = new PaymentType { Id = Guid.NewGuid(), Name = "Карта", Kind = PaymentTypeKind.Card };

        static TestHost()
        {
            Root = Path.Combine(Path.GetTempPath(), "torvonia-tests-" + Guid.NewGuid().ToString("N"));
            Host = new InMemoryHost(Path.Combine(Root, "configs"), Path.Combine(Root, "data"));
            Host.PaymentTypes.Add(Cash);
            Host.PaymentTypes.Add(Card);
            Host.Install();
        }

        public static string Root { get; }

        public static InMemoryHost Host { get; }

        public static string NewFolder()
        {
            var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Changes a setting in the cached section that the plug-in reads.</summary>
        public static void Set(string name, string innerXml)
        {
            var section = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/Brarovo.Front.Api.TorvoNia.Properties.Settings");
            var value = new XmlDocument().CreateElement("value");
            value.InnerXml = innerXml ?? string.Empty;
            section.Settings.Get(name).Value.ValueXml = value;
        }

        public static string PaymentTypesXml(params (PaymentType type, string kind)[] items)
        {
            return "<PaymentTypes>" + string.Concat(items.Select(i =>
                $"<Item><Id>{i.type.Id}</Id><Name>{i.type.Name}</Name><UseExtPos>true</UseExtPos><PaymentType>{i.kind}</PaymentType></Item>")) + "</PaymentTypes>";
        }

        public static byte[] TripleDes(bool encrypt, byte[] data, byte[] key)
        {
            using (var des = new TripleDESCryptoServiceProvider { Key = key, Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
            {
                return (encrypt ? des.CreateEncryptor() : des.CreateDecryptor()).TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>A register's answer: version, program version, code, payload length, reserved bytes, payload.</summary>
        public static byte[] Answer(short code, string json, byte[] key)
        {
            var payload = json == null ? new byte[0] : TripleDes(true, Encoding.UTF8.GetBytes(json), key);
            var header = new byte[] { 0, 6, 1, 2, 3, (byte)(code >> 8), (byte)code, (byte)(payload.Length >> 8), (byte)payload.Length, 0, 0 };
            return header.Concat(payload).ToArray();
        }
    }
}
