/*
 * Carries the title and message text for a warning window.
 */
namespace Resto.Front.Api.ZatcaCashRegSA.PluginWindows
{
    public class WarningMessageArgs
    {
        public string Title { get; set; }
        public string Message { get; set; }
    }
}
