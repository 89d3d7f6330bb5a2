// Stand-in for the host's plug-in SDK (Resto.Front.Api): the services the host hands to a plug-in.
using System;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>Marks the plug-in class that the host creates; the host disposes it on unload.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IOperationService
    {
        /// <summary>Returns null when the key is missing.</summary>
        string TryGetCustomData(string key);
        void AddOrUpdateCustomData(string key, string value);
        void DeleteCustomData(string key);

        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);

        /// <summary>The handler returns the changed document, or null to leave it as it is.</summary>
        IDisposable RegisterBeforeFormatDocumentHandler(Func<(Guid client, Document document), Document> handler);

        IDisposable AddButtonToPastOrderScreen(string caption, Action<(IViewManager vm, PastOrder order, OrganizationDetailsInfo info)> callback, string iconGeometry);
        IDisposable AddButtonToPluginsMenu(string caption, Action<IViewManager> callback);

        void AddErrorMessage(string message, string title, TimeSpan timeout);

        ITerminalsGroup GetHostTerminalsGroup();
        IRole GetStrictAccordanceToScheduleUserRole(IUser user);
        bool CheckPermission(IUser user, string rightCode, IRole role);
    }

    public interface INotificationService
    {
        IObservable<ScreenChangedArgs> ScreenChanged { get; }
        /// <summary>Raises null when nobody is logged in.</summary>
        IObservable<IUser> CurrentUserChanged { get; }
    }

    public interface IIntegrationService
    {
        string GetApplicationVersion();
    }

    public interface ILog
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }
}
