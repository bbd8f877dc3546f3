// Stand-in fiscal register: starts RegisterServer from a settings file and serves until a line
// "quit" is typed or the process is stopped.
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace TorvoNiaDevice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "register.json");
            var settings = JsonConvert.DeserializeObject<RegisterSettings>(File.ReadAllText(file));
            if (args.Length > 1) settings.Port = int.Parse(args[1]);
            using (var server = new RegisterServer(settings) { Output = Console.Out })
            {
                Console.WriteLine("Регистратор слушает 127.0.0.1:{0}", server.Port);
                string line;
                while ((line = Console.ReadLine()) == null || line.Trim() != "quit")
                {
                    // standard input ended (started in the background): serve until the process is stopped
                    if (line == null) Thread.Sleep(Timeout.Infinite);
                }
            }
            return 0;
        }
    }
}
