/*
 * Database row holding an order's e-invoice status. The invoice payload itself is kept outside the
 * database, in plugin custom data under a key built from the owning order's Id.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Resto.Front.Api.ZatcaCashRegSA.DAL.Entities
{
    public class EInvoice : BaseEntity<int>
    {
        public Order Order { get; set; }
        public bool IsSent { get; set; }
        /// <summary>
        /// Результат проверки счета-фактуры (статус)
        /// </summary>
        public string ValidationStatus { get; set; }

        /// <summary>
        /// The key reads Order.Id, so Order must be set before RequestData is read or written.
        /// </summary>
        [NotMapped]
        private string RequestDataKey => $"requestData_{this.Order.Id}";

        [NotMapped]
        public string RequestData
        {
            get => PluginContext.Operations.TryGetCustomData(RequestDataKey);
            set => PluginContext.Operations.AddOrUpdateCustomData(RequestDataKey, value);
        }
    }
}
