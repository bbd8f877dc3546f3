/*
 * Builds the in-memory host once per test process in a fresh temporary folder, with one cash and
 * one card payment type added before Install runs. Tests change the plug-in's settings in the
 * cached configuration section through Set and restore them through Reset, which keeps the first
 * value seen for each setting. Answer builds register answers for the serializer tests, and
 * TestLog collects what the plug-in logs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Host;
using TorvoNiaDevice;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Api.TorvoNia.Tests
{
    /// <summary>
    /// The in-memory host that every test runs behind, with its folders in a fresh temporary folder,
    /// and the settings of this test domain, read from the plug-in's template.
    /// </summary>
    internal sealed class TestLog : ILog
    {
        public readonly List<string> Lines = new List<string>();

        private void Add(string level, string format, object[] args)
        {
            // Formats only when arguments are given, so a message with braces and no arguments is
            // stored unchanged; the lock guards the list when logging and Has run on different
            // threads.
            lock (Lines) Lines.Add(level + " " + (args == null || args.Length == 0 ? format : string.Format(format, args)));
        }

        public bool Has(string text)
        {
            lock (Lines) return Lines.Any(line => line.Contains(text));
        }

        public void Info(string message) => Add("INFO", message, null);
        public void InfoFormat(string format, params object[] args) => Add("INFO", format, args);
        public void Warn(string message) => Add("WARN", message, null);
        public void WarnFormat(string format, params object[] args) => Add("WARN", format, args);
        public void Error(string message) => Add("ERROR", message, null);
        /// <summary>
        /// The exception's text follows the message on the same line.
        /// </summary>
        public void Error(string message, Exception exception) => Add("ERROR", message + " " + exception, null);
        public void ErrorFormat(string format, params object[] args) => Add("ERROR", format, args);
    }

    internal static class TestHost
    {
        /// <summary>
        /// Fresh ids for each test process, matched by the ids the template is filled with.
        /// </summary>
        public static readonly PaymentType Cash = new PaymentType { Id = Guid.NewGuid(), Name = "Наличные", Kind = PaymentTypeKind.Cash };
        public static readonly PaymentType Card = new PaymentType { Id = Guid.NewGuid(), Name = "Карта", Kind = PaymentTypeKind.Card };

        static TestHost()
        {
            Root = Path.Combine(Path.GetTempPath(), "torvonia-tests-" + Guid.NewGuid().ToString("N"));
            Host = new InMemoryHost(Path.Combine(Root, "configs"), Path.Combine(Root, "data"));
            // The payment types go in before Install, so anything the plug-in builds from the
            // host's payment types sees both.
            Host.PaymentTypes.Add(Cash);
            Host.PaymentTypes.Add(Card);
            Host.Install();
            // Static field initialisers run before this body, so Log is already set here even
            // though it is declared below.
            PluginContext.Log = Log;
        }

        /// <summary>What the plug-in logged, kept instead of written to the console.</summary>
        public static readonly TestLog Log = new TestLog();

        public static string Root { get; }

        public static InMemoryHost Host { get; }

        public static string NewFolder()
        {
            var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Holds the first value seen for each changed setting, which is the template's value.
        /// </summary>
        private static readonly Dictionary<string, string> Template = new Dictionary<string, string>();

        /// <summary>Changes a setting in the cached section that the plug-in reads, until Reset.</summary>
        public static void Set(string name, string innerXml)
        {
            var section = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/Brarovo.Front.Api.TorvoNia.Properties.Settings");
            var setting = section.Settings.Get(name);
            // Only the first change to a name records the original, so later changes and Reset's
            // own calls keep it.
            if (!Template.ContainsKey(name)) Template[name] = setting.Value.ValueXml.InnerXml;
            var value = new XmlDocument().CreateElement("value");
            // Null gives an empty value element.
            value.InnerXml = innerXml ?? string.Empty;
            setting.Value.ValueXml = value;
        }

        /// <summary>Puts back the template's value of every setting changed by Set.</summary>
        public static void Reset()
        {
            // Each original is written back through Set; the names stay recorded for later tests.
            foreach (var pair in Template.ToList()) Set(pair.Key, pair.Value);
        }

        public static string PaymentTypesXml(params (PaymentType type, string kind)[] items)
        {
            return "<PaymentTypes>" + string.Concat(items.Select(i =>
                $"<Item><Id>{i.type.Id}</Id><Name>{i.type.Name}</Name><UseExtPos>true</UseExtPos><PaymentType>{i.kind}</PaymentType></Item>")) + "</PaymentTypes>";
        }

        /// <summary>A register's answer: version, program version, code, payload length, reserved bytes, payload.</summary>
        public static byte[] Answer(short code, string json, byte[] key)
        {
            // A null JSON gives an answer with no payload.
            var payload = json == null ? new byte[0] : RegisterServer.TripleDes(true, Encoding.UTF8.GetBytes(json), key);
            // Code and payload length are each written as two big-endian bytes, so Answer(200, …)
            // puts 0 and 200 in bytes 5 and 6.
            var header = new byte[] { 0, 6, 1, 2, 3, (byte)(code >> 8), (byte)code, (byte)(payload.Length >> 8), (byte)payload.Length, 0, 0 };
            return header.Concat(payload).ToArray();
        }
    }
}
