/*
 * Stored QR content for one order Guid, with a sent flag and a creation time used for cleanup.
 */
using System;

namespace Resto.Front.Api.ZatcaCashRegSA.DAL.Entities
{
    public class QRRecord : BaseEntity<int>
    {
        public Guid OrderId { get; set; }
        public string Content { get; set; }
        public bool IsSent { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
