/*
 * Shift number and date that GenerateRequest copies into each order payload.
 */
using System;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ShiftDataManager
{
    public class ShiftData
    {
        public int ShiftNumber { get; set; }
        public DateTime Date { get; set; }
    }
}
