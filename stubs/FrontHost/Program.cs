// The host's part (stand-in of the POS program): loads the plug-in as the POS does, in its own
// AppDomain whose configuration file is the plug-in's settings file in the configs folder, and
// turns typed commands, one a line, into the POS calls on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Host;
using Brarovo.Front.Api.TorvoNia;

namespace FrontHost
{
    /// <summary>What the host holds before the plug-in starts: its payment types and clients.</summary>
    public sealed class HostData
    {
        public List<PaymentType> PaymentTypes { get; set; } = new List<PaymentType>();
        public List<Client> Clients { get; set; } = new List<Client>();
    }

    /// <summary>A cheque input file: the order and the cheque task that the POS builds from it.</summary>
    public sealed class ChequeInput
    {
        public Order Order { get; set; }
        public ChequeTask ChequeTask { get; set; }
        public List<Client> Clients { get; set; } = new List<Client>();
    }

    public static class Program
    {
        private const string ConfigFileName = "Brarovo.Front.Api.TorvoNia.dll.config";

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("FrontHost.exe <папка настроек> <папка данных> [host.json]");
                return 2;
            }
            if (AppDomain.CurrentDomain.IsDefaultAppDomain())
            {
                var setup = new AppDomainSetup
                {
                    ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                    ConfigurationFile = Path.Combine(Path.GetFullPath(args[0]), ConfigFileName)
                };
                var domain = AppDomain.CreateDomain("TorvoNia", null, setup);
                return domain.ExecuteAssembly(typeof(Program).Assembly.Location, args);
            }
            return new Session(args).Run(Console.In);
        }
    }

    public sealed class Session
    {
        private readonly InMemoryHost host;
        private readonly ConsoleViewManager viewManager = new ConsoleViewManager();
        private readonly CashRegisterInfo device = new CashRegisterInfo { Id = Guid.NewGuid() };
        private readonly User cashier = new User { Name = "Кассир" };
        private readonly TorvoNiaPlugin plugin;
        private readonly ICashRegister register;
        private readonly IChequeTaskProcessor processor;

        public Session(string[] args)
        {
            host = new InMemoryHost(Path.GetFullPath(args[0]), Path.GetFullPath(args[1]));
            var hostFile = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host.json");
            var data = File.Exists(hostFile) ? JsonConvert.DeserializeObject<HostData>(File.ReadAllText(hostFile)) : new HostData();
            host.PaymentTypes.AddRange(data.PaymentTypes);
            data.Clients.ForEach(client => host.Clients[client.Id] = client);
            host.Install();

            plugin = new TorvoNiaPlugin();
            var module = (PluginLicenseModuleIdAttribute)Attribute.GetCustomAttribute(typeof(TorvoNiaPlugin), typeof(PluginLicenseModuleIdAttribute));
            Console.WriteLine("Хост: лицензии на модуль {0} нет, регистрация плагина отклонена. Работа продолжается так, как после выданной лицензии.", module?.ModuleId);
            register = plugin.Create(device.Id, (CashRegisterSettings)plugin.DefaultDeviceSettings);
            processor = (IChequeTaskProcessor)register;
            register.Setup(plugin.DefaultDeviceSettings);
            register.Start();
        }

        public int Run(TextReader input)
        {
            viewManager.Input = input;
            Console.WriteLine("Команды: info, params, query, status, open, cheque <файл> [fail], payin <сумма>, payout <сумма>, x, z, io <команда>, stop, start, remove, quit");
            string line;
            while ((line = input.ReadLine()) != null)
            {
                var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                try
                {
                    Execute(words);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Ошибка: {0}: {1}", e.GetType().Name, e.Message);
                }
            }
            plugin.Dispose();
            register.Dispose();
            Console.WriteLine("Плагин выгружен");
            return 0;
        }

        private static decimal Money(string text) => decimal.Parse(text, System.Globalization.CultureInfo.InvariantCulture);

        private void Execute(string[] words)
        {
            // the POS sends these only to a running device
            if (new[] { "open", "cheque", "payin", "payout", "x", "z" }.Contains(words[0]) && register.GetDeviceInfo().State != State.Running)
            {
                Console.WriteLine("Устройство не запущено");
                return;
            }
            switch (words[0])
            {
                case "info":
                    var info = register.GetDeviceInfo();
                    Console.WriteLine("Устройство: {0}, состояние {1}, {2}", info.Settings.FriendlyName, info.State, info.Comment);
                    break;
                case "params":
                    Console.WriteLine(JsonConvert.SerializeObject(register.GetCashRegisterDriverParameters()));
                    break;
                case "query":
                    foreach (var command in register.GetQueryInfo().SupportedCommands)
                        Console.WriteLine("Команда {0}: {1}", command.Name, command.Label);
                    break;
                case "status":
                    Console.WriteLine("Статус: {0}", register.GetCashRegisterStatus(new GetCashRegisterStatusTask()) != null ? "получен" : "нет");
                    break;
                case "open":
                    processor.BeforeOpenSession(device, cashier, viewManager);
                    register.DoOpenSession(new OpenSessionTask(), cashier, viewManager);
                    processor.AfterOpenSession(device, new PostResult(true), viewManager);
                    Console.WriteLine("Смена открыта");
                    break;
                case "cheque":
                    Cheque(words[1], words.Length < 3 || words[2] != "fail");
                    break;
                case "payin":
                    var sum = Money(words[1]);
                    processor.BeforePayIn(device, sum, false, cashier, viewManager);
                    register.DoPayIn(new PayInTask(), cashier, viewManager);
                    processor.AfterPayIn(device, sum, new PostResult(true), viewManager);
                    Console.WriteLine("Внесение {0} выполнено", sum);
                    break;
                case "payout":
                    var payout = Money(words[1]);
                    processor.BeforePayOut(device, payout, ref payout, false, cashier, viewManager);
                    register.DoPayOut(new PayOutTask(), cashier, viewManager);
                    processor.AfterPayOut(device, payout, new PostResult(true), viewManager);
                    Console.WriteLine("Изъятие {0} выполнено", payout);
                    break;
                case "x":
                    processor.BeforeXReport(device, cashier, viewManager);
                    register.DoXReport(new XReportTask(), cashier, viewManager);
                    processor.AfterXReport(device, new PostResult(true), viewManager);
                    Console.WriteLine("X-отчёт выполнен");
                    break;
                case "z":
                    processor.BeforeZReport(device, 0m, cashier, viewManager);
                    register.DoZReport(null, new ZReportTask(), cashier, viewManager);
                    processor.AfterZReport(device, new PostResult(true), cashier, viewManager);
                    Console.WriteLine("Z-отчёт выполнен");
                    break;
                case "io":
                    var result = register.DirectIo(new DirectIoTask(new SupportedCommand(words[1], words[1])), cashier);
                    Console.WriteLine("Результат {0}: {1}", words[1], result.Message);
                    break;
                case "stop":
                    register.Stop();
                    Console.WriteLine("Устройство остановлено: {0}", register.GetDeviceInfo().State);
                    break;
                case "start":
                    register.Start();
                    Console.WriteLine("Устройство запущено: {0}", register.GetDeviceInfo().State);
                    break;
                case "remove":
                    register.RemoveDevice();
                    Console.WriteLine("Устройство удалено: {0}", register.GetDeviceInfo().State);
                    break;
                default:
                    Console.WriteLine("Неизвестная команда: {0}", words[0]);
                    break;
            }
        }

        private void Cheque(string file, bool success)
        {
            var input = JsonConvert.DeserializeObject<ChequeInput>(File.ReadAllText(file));
            host.Orders[input.Order.Id] = input.Order;
            input.Clients.ForEach(client => host.Clients[client.Id] = client);
            input.ChequeTask.OrderId = input.Order.Id;
            var extensions = new CashRegisterChequeExtensions();
            processor.BeforeDoCheckAction(input.ChequeTask, device, extensions, viewManager);
            var result = register.DoCheque(input.ChequeTask, viewManager, null);
            Console.WriteLine("Фискальный документ: {0}", result.DocumentNumber);
            processor.AfterDoCheckAction(input.ChequeTask, new PostResult(success), device, viewManager);
            Console.WriteLine(success ? "Чек проведён" : "Операция POS не завершена");
        }
    }
}
