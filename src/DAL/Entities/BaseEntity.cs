/*
 * Generic base giving each entity a primary key of type TKey.
 */
using System.ComponentModel.DataAnnotations;

namespace Resto.Front.Api.ZatcaCashRegSA.DAL.Entities
{
    public class BaseEntity<TKey>
    {
        [Key]
        public TKey Id { get; set; }
    }
}
