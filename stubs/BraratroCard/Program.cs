// Stand-in loyalty card service: starts CardService from a data file and serves until its
// standard input closes or a line "quit" is typed.
using System;
using System.IO;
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
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                }
                foreach (var call in service.Calls) Console.WriteLine(call);
            }
            return 0;
        }
    }
}
