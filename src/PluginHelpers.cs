using Newtonsoft.Json;
using Brarovo.Front.Api.TorvoNia.OrdersStorage;

namespace Brarovo.Front.Api.TorvoNia
{
    /// <summary>
    /// The plug-in's shared state: the debug switch and the open order store.
    /// </summary>
    public static class PluginHelpers
    {
        public static bool DebugMode { get; set; }

        public static TorvoNiaOrders TorvoNiaContext { get; set; }

        /// <summary>
        /// Writes a value to the log: text as it is, other objects as JSON.
        /// </summary>
        public static void Debug(ILog log, object value)
        {
            var text = value as string ?? JsonConvert.SerializeObject(value,
                new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
            log.Info(text);
        }
    }
}
