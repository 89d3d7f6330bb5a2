// Stand-in for the point-of-sale host: the services it hands to the plug-in through PluginContext, and no more.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using PastOrderArgs = (Resto.Front.Api.UI.IViewManager vm, Resto.Front.Api.Data.Orders.PastOrder order, Resto.Front.Api.Data.Orders.OrganizationDetailsInfo info);
using FormatHandler = System.Func<(System.Guid client, Resto.Front.Api.Data.Print.Document document), Resto.Front.Api.Data.Print.Document>;

namespace FrontHost
{
    public class HostButton<T>
    {
        public string Caption { get; set; }
        public Action<T> Callback { get; set; }
    }

    /// <summary>Keeps what the plug-in registers in lists; disposing a registration removes it.</summary>
    public class HostOperations : IOperationService
    {
        readonly TextWriter _output;

        public HostOperations(TextWriter output) => _output = output;

        public ConcurrentDictionary<string, string> CustomData { get; } = new ConcurrentDictionary<string, string>();
        public List<IChequeTaskProcessor> Processors { get; } = new List<IChequeTaskProcessor>();
        public List<FormatHandler> FormatHandlers { get; } = new List<FormatHandler>();
        public List<HostButton<PastOrderArgs>> PastOrderButtons { get; } = new List<HostButton<PastOrderArgs>>();
        public List<HostButton<IViewManager>> MenuButtons { get; } = new List<HostButton<IViewManager>>();
        /// <summary>Rights of each user who logged in, by user id.</summary>
        public ConcurrentDictionary<Guid, HashSet<string>> Rights { get; } = new ConcurrentDictionary<Guid, HashSet<string>>();
        public ITerminalsGroup TerminalsGroup { get; } = new TerminalsGroup { Id = new Guid("a0000000-0000-0000-0000-000000000001"), Name = "Test terminals group" };

        public string TryGetCustomData(string key) => CustomData.TryGetValue(key, out var value) ? value : null;
        public void AddOrUpdateCustomData(string key, string value) => CustomData[key] = value;
        public void DeleteCustomData(string key) => CustomData.TryRemove(key, out _);

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor) => Add(Processors, processor);
        public IDisposable RegisterBeforeFormatDocumentHandler(FormatHandler handler) => Add(FormatHandlers, handler);
        /// <summary>
        /// iconGeometry is ignored, so no icon is kept.
        /// </summary>
        public IDisposable AddButtonToPastOrderScreen(string caption, Action<PastOrderArgs> callback, string iconGeometry)
            => Add(PastOrderButtons, new HostButton<PastOrderArgs> { Caption = caption, Callback = callback });
        public IDisposable AddButtonToPluginsMenu(string caption, Action<IViewManager> callback)
            => Add(MenuButtons, new HostButton<IViewManager> { Caption = caption, Callback = callback });

        /// <summary>
        /// Writes one line and ignores timeout, where the real host shows the message on screen.
        /// </summary>
        public void AddErrorMessage(string message, string title, TimeSpan timeout) => _output.WriteLine($"error message [{title}]: {message}");

        public ITerminalsGroup GetHostTerminalsGroup() => TerminalsGroup;
        /// <summary>
        /// Returns the same role whatever user is given.
        /// </summary>
        public IRole GetStrictAccordanceToScheduleUserRole(IUser user) => new Role { Name = "Schedule role" };

        /// <summary>
        /// role is ignored; only the rights given at login decide.
        /// </summary>
        public bool CheckPermission(IUser user, string rightCode, IRole role)
            => user != null && Rights.TryGetValue(user.Id, out var rights) && rights.Contains(rightCode);

        /// <summary>A snapshot, so a callback may register or unregister while the host walks the list.</summary>
        public static List<T> Copy<T>(List<T> list)
        {
            lock (list)
                return new List<T>(list);
        }

        static IDisposable Add<T>(List<T> list, T item)
        {
            lock (list)
                list.Add(item);
            return Disposable.Create(() => { lock (list) list.Remove(item); });
        }
    }

    public class HostNotifications : INotificationService
    {
        public Subject<ScreenChangedArgs> ScreenChangedSubject { get; } = new Subject<ScreenChangedArgs>();
        public Subject<IUser> CurrentUserChangedSubject { get; } = new Subject<IUser>();
        public IObservable<ScreenChangedArgs> ScreenChanged => ScreenChangedSubject;
        public IObservable<IUser> CurrentUserChanged => CurrentUserChangedSubject;
    }

    /// <summary>One line per entry; after Close entries are dropped (the plug-in's threads may still log).</summary>
    public class HostLog : ILog
    {
        readonly TextWriter _writer;
        readonly bool _ownsWriter;
        bool _closed;

        public HostLog(TextWriter writer, bool ownsWriter)
        {
            _writer = writer;
            _ownsWriter = ownsWriter;
        }

        public void Debug(string message) => Write("DEBUG", message);
        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

        public void Close()
        {
            lock (this)
            {
                if (_ownsWriter && !_closed)
                    _writer.Dispose();
                _closed = true;
            }
        }

        void Write(string level, string message)
        {
            lock (this)
            {
                if (_closed)
                    return;
                _writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}");
                _writer.Flush();
            }
        }
    }

    public class ViewManager : IViewManager
    {
        readonly TextWriter _output;

        public ViewManager(TextWriter output) => _output = output;

        /// <summary>
        /// Writes a line and returns at once; no window is shown and nothing waits for the user.
        /// </summary>
        public void ShowOkPopup(string title, string message, object owner = null) => _output.WriteLine($"popup [{title}]: {message}");
        public void ShowErrorPopup(string message, object owner = null) => _output.WriteLine($"error popup: {message}");
    }

    public class HostIntegration : IIntegrationService
    {
        /// <summary>
        /// A fixed version, not the running host's.
        /// </summary>
        public string GetApplicationVersion() => "1.0.0";
    }

    public class CashRegisterInfo : ICashRegisterInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int SessionNumber { get; set; }
    }

    public class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class Role : IRole
    {
        public string Name { get; set; }
    }
}
