// Stand-in for the point-of-sale host: loads the plug-in, fills PluginContext and runs typed commands, and no more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public class Host : IDisposable
    {
        public const string DefaultPluginFile = "Resto.Front.Api.ZatcaCashRegSA.dll";
        public static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        readonly TextWriter _output;
        readonly HostLog _log;

        /// <summary>Fills PluginContext, then creates the plug-in in pluginPath (null: the default file
        /// beside the exe). Logs go to log, or to FrontHost.log beside the exe when log is null.</summary>
        public Host(string pluginPath, TextWriter output, TextWriter log = null)
        {
            _output = TextWriter.Synchronized(output);
            _log = log != null
                ? new HostLog(TextWriter.Synchronized(log), false)
                : new HostLog(new StreamWriter(Path.Combine(BaseDirectory, "FrontHost.log"), true), true);
            Operations = new HostOperations(_output);
            ViewManager = new ViewManager(_output);
            PluginContext.Operations = Operations;
            PluginContext.Notifications = Notifications;
            PluginContext.Log = _log;
            PluginContext.Integration = new HostIntegration();
            try
            {
                Plugin = CreatePlugin(Path.GetFullPath(pluginPath ?? Path.Combine(BaseDirectory, DefaultPluginFile)));
            }
            catch (Exception e)
            {
                _log.Error("cannot load plug-in", e);
                _log.Close();
                throw;
            }
        }

        public IFrontPlugin Plugin { get; private set; }
        public HostOperations Operations { get; }
        public HostNotifications Notifications { get; } = new HostNotifications();
        public IViewManager ViewManager { get; }
        /// <summary>
        /// One fixed register whose session number starts at 0; the real host gives the plug-in its
        /// configured registers.
        /// </summary>
        public CashRegisterInfo CashRegister { get; } = new CashRegisterInfo { Id = new Guid("c0000000-0000-0000-0000-000000000001"), Name = "Cash register 1" };
        public IUser CurrentUser { get; private set; }
        /// <summary>Set by quit.</summary>
        public bool Finished { get; private set; }

        /// <summary>Runs one command line and prints its result; errors are printed, not thrown.</summary>
        public void Execute(string commandLine)
        {
            var args = (commandLine ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0)
                return;
            try
            {
                Run(args[0].ToLowerInvariant(), args);
            }
            catch (Exception e)
            {
                _output.WriteLine($"error: {e.GetType().Name}: {e.Message}");
            }
        }

        void Run(string command, string[] words)
        {
            string Arg(int i) => i < words.Length ? words[i] : throw new ArgumentException($"{command} needs more arguments (help lists commands)");
            var processors = HostOperations.Copy(Operations.Processors);
            switch (command)
            {
                case "login":
                    using (var md5 = MD5.Create()) // the same name always gets the same id
                        CurrentUser = new User { Id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Arg(1)))), Name = Arg(1) };
                    Operations.Rights[CurrentUser.Id] = new HashSet<string>(words.Skip(2));
                    Notifications.CurrentUserChangedSubject.OnNext(CurrentUser);
                    _output.WriteLine($"logged in: {string.Join(" ", words.Skip(1))}");
                    break;
                case "open":
                    if (!Before(() => processors.ForEach(p => p.BeforeOpenSession(CashRegister, CurrentUser, ViewManager))))
                        return;
                    // Only the number goes up: no device is opened, and the After step gets a new
                    // PostResult with no device result behind it.
                    CashRegister.SessionNumber++;
                    processors.ForEach(p => p.AfterOpenSession(CashRegister, new PostResult(), ViewManager));
                    _output.WriteLine($"session {CashRegister.SessionNumber} opened");
                    break;
                case "cheque":
                    var task = Read<ChequeTask>(Arg(1));
                    var results = new List<BeforeDoChequeActionResult>();
                    if (!Before(() => processors.ForEach(p => results.Add(p.BeforeDoChequeAction(task, CashRegister, new CashRegisterChequeExtensions(), ViewManager)))))
                        return;
                    Print(results.SelectMany(r => r?.BeforeCheque ?? new List<Document>()));
                    // The cheque is not printed by any device; only this line is written.
                    _output.WriteLine($"cheque: order {task.OrderNumber}{(task.IsRefund ? " refund" : "")}, sum {task.ResultSum}");
                    Print(results.SelectMany(r => r?.AfterCheque ?? new List<Document>()));
                    processors.ForEach(p => p.AfterDoChequeAction(task, new PostResult(), CashRegister, Operations, ViewManager));
                    break;
                case "copy":
                    var order = Read<PastOrder>(Arg(1));
                    var items = order.Items ?? new List<PastOrderItem>();
                    // Builds its own small document from the order items instead of the host's
                    // real cheque copy.
                    var document = new Document { Markup = new XElement("doc", new XElement("center", $"Copy of order {order.Number}"),
                        items.Select(i => new XElement("pair", new XAttribute("left", $"{i.Product?.Name} x{i.Amount}"), new XAttribute("right", i.SumWithDiscounts))),
                        new XElement("pair", new XAttribute("left", "Total"), new XAttribute("right", items.Sum(i => i.SumWithDiscounts)))) };
                    foreach (var handler in HostOperations.Copy(Operations.FormatHandlers))
                        document = handler((Operations.TerminalsGroup.Id, document)) ?? document;
                    Print(new[] { document });
                    break;
                case "buttons":
                    List(Operations.PastOrderButtons);
                    break;
                case "button":
                    var pastOrder = Read<PastOrder>(Arg(2));
                    // The organization details are a fixed name, not the host's.
                    Press(Operations.PastOrderButtons, Arg(1)).Callback((ViewManager, pastOrder, new OrganizationDetailsInfo { Name = "Test restaurant" }));
                    break;
                case "menu":
                    if (words.Length == 1)
                        List(Operations.MenuButtons);
                    else
                        Press(Operations.MenuButtons, Arg(1)).Callback(ViewManager);
                    break;
                case "screen":
                    Notifications.ScreenChangedSubject.OnNext(new ScreenChangedArgs { ScreenName = Arg(1) });
                    _output.WriteLine("screen: " + Arg(1));
                    break;
                case "zreport":
                    if (!Before(() => processors.ForEach(p => p.BeforeZReport(CashRegister, 0m, CurrentUser, ViewManager))))
                        return;
                    processors.ForEach(p => p.AfterZReport(CashRegister, new PostResult(), CurrentUser, ViewManager));
                    _output.WriteLine($"z-report: session {CashRegister.SessionNumber} closed");
                    break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(Arg(1), System.Globalization.CultureInfo.InvariantCulture)));
                    break;
                case "quit":
                    Finished = true;
                    break;
                case "help":
                    _output.WriteLine("commands: login NAME [RIGHT ...], open, cheque FILE, copy FILE, buttons, button N FILE, menu [N], screen NAME, zreport, wait N, quit");
                    break;
                default:
                    _output.WriteLine($"unknown command: {command} (help lists commands)");
                    break;
            }
        }

        /// <summary>Runs the Before step; false when a processor refused it with a DeviceException.</summary>
        bool Before(Action before)
        {
            try
            {
                before();
                return true;
            }
            catch (DeviceException e)
            {
                _output.WriteLine("refused: " + e.Message);
                return false;
            }
        }

        HostButton<T> Press<T>(List<HostButton<T>> buttons, string number)
        {
            var copy = HostOperations.Copy(buttons);
            var n = int.Parse(number);
            if (n < 1 || n > copy.Count)
                throw new ArgumentException($"no button {n}, there are {copy.Count}");
            _output.WriteLine("pressed: " + copy[n - 1].Caption);
            return copy[n - 1];
        }

        void List<T>(List<HostButton<T>> buttons)
        {
            var copy = HostOperations.Copy(buttons);
            for (var i = 0; i < copy.Count; i++)
                _output.WriteLine($"{i + 1}. {copy[i].Caption}");
            if (copy.Count == 0)
                _output.WriteLine("no buttons");
        }

        void Print(IEnumerable<Document> documents)
        {
            foreach (var document in documents.Where(d => d?.Markup != null))
                _output.WriteLine("print: " + document.Markup.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>A relative path is looked up in the current directory, then beside the exe.</summary>
        static T Read<T>(string file)
            => JsonConvert.DeserializeObject<T>(File.ReadAllText(File.Exists(file) ? file : Path.Combine(BaseDirectory, file)));

        static IFrontPlugin CreatePlugin(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("plug-in not found: " + path, path);
            Type[] types;
            try
            {
                types = Assembly.LoadFrom(path).GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray(); // skips types that cannot load here, e.g. windows
            }
            var type = types.FirstOrDefault(t => t.IsPublic && !t.IsAbstract && typeof(IFrontPlugin).IsAssignableFrom(t))
                ?? throw new InvalidOperationException("no public IFrontPlugin class in " + path);
            try
            {
                return (IFrontPlugin)Activator.CreateInstance(type);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public void Dispose()
        {
            try
            {
                Plugin?.Dispose();
            }
            finally
            {
                Plugin = null;
                _log.Close();
            }
        }
    }
}
