// Stand-in for the host's plug-in SDK (Resto.Front.Api): the host fills these services before it creates the plug-in.
namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        public static IIntegrationService Integration { get; set; }
    }
}
