/*
 * Bundles what the queue window is given: order storage, header text, an uploader and a debug
 * flag. QueueController reads only Context and HeaderText.
 */
using Resto.Front.Api.ZatcaCashRegSA.DAL;

namespace Resto.Front.Api.ZatcaCashRegSA.PluginWindows
{
    public class QueueMvcProperties
    {
        public IZatcaStorage Context { get; set; }
        public string HeaderText { get; set; }
        public ZatcaParser.IUploader Uploader { get; set; }
        public bool Debug { get; set; }
    }
}
