// Stand-in loyalty card service: starts CardService from a data file and serves until a line
// "quit" is typed or the process is stopped.
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace BraratroCard
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("BraratroCard.exe <cards.json> <пользователь> <пароль> [порт]");
                return 2;
            }
            var data = JsonConvert.DeserializeObject<CardData>(File.ReadAllText(args[0]));
            using (var service = new CardService(data, args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 5600))
            {
                Console.WriteLine("Сервис карт слушает {0}", service.Url);
                string line;
                while ((line = Console.ReadLine()) == null || line.Trim() != "quit")
                {
                    // standard input ended (started in the background): serve until the process is stopped
                    if (line == null) Thread.Sleep(Timeout.Infinite);
                }
                foreach (var call in service.Calls) Console.WriteLine(call);
            }
            return 0;
        }
    }
}
