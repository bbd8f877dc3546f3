// Stand-in fiscal register: starts RegisterServer from a settings file and serves until its
// standard input closes or a line "quit" is typed.
using System;
using System.IO;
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
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                }
            }
            return 0;
        }
    }
}
