/*
 * Converts the sales of a cheque task into ZATCA invoice lines. Gross sums and prices are split
 * into net and tax parts using the VAT percent from the mapper. Per-line increase and discount
 * entries are built with the same percent.
 */
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.ZatcaCashRegSA.Services.Mappers.VatMapper;
using System.Collections.Generic;
using ZatcaParser;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaInvoiceFactory
{
    internal class InvoiceLineFactory : IInvoiceLineFactory
    {
        private readonly IVatMapper _vatMapper;

        public InvoiceLineFactory(IVatMapper vatMapper)
        {
            _vatMapper = vatMapper;
        }

        public IEnumerable<ZatcaInvoiceLine> GenerateInvoiceLines(ChequeTask chequeTask)
        {
            // Ids start at 1 and advance only for added lines, so skipped sales leave no gap in
            // numbering.
            var id = 1;
            var invoiceLines = new List<ZatcaInvoiceLine>();

            foreach (var sale in chequeTask.Sales)
            {
                // Only an exact zero is skipped; a null Sum is not equal to 0, so that sale still
                // yields a line whose ResultSum is 0.
                if (sale.Sum == 0) continue;

                var taxPercent = _vatMapper.GetDefaultTax(sale.Vat);
                var taxItem = _vatMapper.GetDefaultTaxItem(sale.Vat);

                var resultSum = sale.Sum ?? 0;
                var price = sale.Price ?? 0;

                // Gross to net: 115 at 15% gives 115 / 1.15 = 100, so the tax part below is 15.
                var nettoResultSum = resultSum / (1 + (taxPercent / 100));
                var nettoPrice = price / (1 + (taxPercent / 100));

                var discounts = GetDiscounts(sale, taxPercent);

                var line = new ZatcaInvoiceLine()
                {
                    Id = id,
                    Amount = sale.Amount ?? 0,
                    ResultSum = resultSum,
                    NettoResultSum = nettoResultSum,
                    TaxResultSum = resultSum - nettoResultSum,
                    TaxPercent = taxPercent,
                    ProductName = sale.Name,
                    ProductNumber = sale.Code,
                    Price = price,
                    NetPrice = nettoPrice,
                    TaxPrice = price - nettoPrice,
                    MeasuringName = "EA",
                    Discounts = discounts,
                    TaxItemTotalVat = taxItem.TotalVat,
                    TaxItemKey = taxItem.Key
                };

                invoiceLines.Add(line);
                id++;
            }

            return invoiceLines;
        }

        /// <summary>
        /// Returns zero, one or two entries: an increase first, then a discount. Each is included
        /// only when its amount is positive.
        /// </summary>
        private static List<DiscountInvoiceLine> GetDiscounts(ChequeSale sale, decimal taxPercent)
        {
            var discounts = new List<DiscountInvoiceLine>();

            if (sale.IncreaseSum.GetValueOrDefault(0) > 0)
            {
                // An increase is stored with negated sums: 11.5 at 15% becomes Sum -11.5 and
                // NettoSum -10. A discount keeps positive values.
                var nettoSumIncrease = sale.IncreaseSum.GetValueOrDefault(0) / (1 + (taxPercent / 100));

                discounts.Add(new DiscountInvoiceLine
                {
                    Name = "Increase",
                    Sum = -sale.IncreaseSum.GetValueOrDefault(0),
                    NettoSum = -nettoSumIncrease,
                    TaxPercent = taxPercent
                });
            }

            if (sale.DiscountSum.GetValueOrDefault(0) > 0)
            {
                var nettoSumDiscount = sale.DiscountSum.GetValueOrDefault(0) / (1 + (taxPercent / 100));

                discounts.Add(new DiscountInvoiceLine
                {
                    Name = "Discount",
                    Sum = sale.DiscountSum.GetValueOrDefault(0),
                    NettoSum = nettoSumDiscount,
                    TaxPercent = taxPercent
                });
            }

            return discounts;
        }
    }
}
