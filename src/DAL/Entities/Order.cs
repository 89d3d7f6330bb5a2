/*
 * Persisted record of one sale or refund cheque, found by the order Guid together with IsRefund.
 * It carries the serialized cheque and shift data until completion, and the invoice hashes that
 * chain orders together.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Resto.Front.Api.ZatcaCashRegSA.DAL.Entities
{
    public class Order : BaseEntity<int>
    {
        public DateTime? CompletedAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public Guid OrderId { get; set; }
        public EInvoice Invoice { get; set; }        
        public bool IsRefund { get; set; }
        public string PIH { get; set; }
        public string PreviousInvoiceHash { get; set; }
        public byte[] Data { get; set; }
        public byte[] ChequeTask { get; set; }
        public bool Completed { get; set; }
        /// <summary>
        /// Повтор отправки запроса прекращен
        /// </summary>
        public bool StopRetry { get; set; }
    }
}
