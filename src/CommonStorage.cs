using System;
using System.Globalization;
using System.IO;

namespace Brarovo.Front.Api.TorvoNia
{
    /// <summary>
    /// Values that outlive a restart, kept in a file in the data folder: the start of the cash session.
    /// </summary>
    public sealed class CommonStorage
    {
        private const string FileName = "TorvoNiaCommonStorage.txt";
        private static readonly Lazy<CommonStorage> instance = new Lazy<CommonStorage>(() => new CommonStorage());

        public static CommonStorage Instance => instance.Value;

        /// <summary>
        /// The session start; before any session was opened, the start of today.
        /// </summary>
        public DateTime SessionStartDateTime { get; set; }

        private static string FilePath => Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), FileName);

        private CommonStorage()
        {
            SessionStartDateTime = File.Exists(FilePath)
                && DateTime.TryParse(File.ReadAllText(FilePath).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var saved)
                ? saved
                : DateTime.Today;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, SessionStartDateTime.ToString("o", CultureInfo.InvariantCulture));
        }
    }
}
