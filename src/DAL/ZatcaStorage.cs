/*
 * Keeps the plugin's fiscal state through PluginDbContext, and each data method opens its own
 * context, so returned entities are detached from it. AddRequestBeforeSend creates an uncompleted
 * order, CompleteOrder later finds and closes it, AddOrUpdateEInvoice attaches an invoice, and
 * CompleteEInvoice marks that invoice sent. DeleteCompletedAndSentOrders then purges old finished
 * rows. The PIH values of the orders form a hash chain that GetLastOrderHash reads back. QR
 * content is kept per order Guid with its own sent flag, and XML file paths are built from the
 * cheque task under the configured storage folder.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.ZatcaCashRegSA.DAL.Entities;
using Resto.Front.Api.ZatcaCashRegSA.Extensions;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;
using ZatcaParser;

namespace Resto.Front.Api.ZatcaCashRegSA.DAL
{
    internal class ZatcaStorage : IZatcaStorage
    {

        /// <summary>
        /// Returns orders still to process: not completed and not stopped by MarkOrderStopRetry.
        /// Invoice is loaded eagerly so callers can still read it after the context is disposed.
        /// </summary>
        public IEnumerable<Order> GetNotFinishedOrders()
        {
            PluginContext.Log.StartMethod();
            using (var db = new PluginDbContext())
            {
                return db.Orders
                    .Include(o => o.Invoice)
                    .Where(o => !o.Completed && !o.StopRetry)
                    .ToList() ?? new List<Order>();
            }
        }

        /// <summary>
        /// Unlike GetNotFinishedOrders, this count also includes orders flagged StopRetry.
        /// </summary>
        public int CountNotFinishedOrders()
        {
            using (var db = new PluginDbContext())
            {
                return db.Orders.Count(o => !o.Completed);
            }
        }

        /// <summary>
        /// Works like CountNotFinishedOrders but only counts orders created before cutoff;
        /// StopRetry rows are counted too.
        /// </summary>
        public int CountStaleNotFinishedOrders(DateTime cutoff)
        {
            using (var db = new PluginDbContext())
            {
                return db.Orders.Count(o => !o.Completed && o.CreatedAt < cutoff);
            }
        }

        /// <summary>
        /// Returns the PIH of the highest-Id order that has one, optionally only among Ids below
        /// beforeId, or ZatcaSignClass.NullPIH when there is none. Example: rows 5, 6 and 7 carry a
        /// PIH and beforeId is 7, so the PIH of row 6 is returned.
        /// </summary>
        public string GetLastOrderHash(int? beforeId = null)
        {
            PluginContext.Log.StartMethod();
            using (var db = new PluginDbContext())
            {
                var query = db.Orders.Where(x => x.PIH != null);
                if (beforeId.HasValue)
                    query = query.Where(x => x.Id < beforeId.Value);
                return query.OrderByDescending(x => x.Id).FirstOrDefault()?.PIH ?? ZatcaSignClass.NullPIH;
            }
        }

        /// <summary>
        /// Only sale rows count, so a refund row alone for the same Guid gives false.
        /// </summary>
        public bool HasOrder(Guid orderId)
        {
            using (var db = new PluginDbContext())
            {
                return db.Orders.Any(o => o.OrderId == orderId && !o.IsRefund);
            }
        }

        public Order CompleteOrder(ChequeTask chequeTask, string invoiceHash)
        {
            PluginContext.Log.StartMethod();
            using (var db = new PluginDbContext())
            {
                // The refund flag is derived exactly as in AddRequestBeforeSend, so a sale and its
                // refund for the same OrderId resolve to separate rows. The first uncompleted
                // match is taken.
                var order = db.Orders.FirstOrDefault(x => x.IsRefund == (chequeTask.IsRefund || chequeTask.IsCancellation)
                                                       && x.OrderId == chequeTask.OrderId && !x.Completed);
                if (order != null)
                {
                    // A PIH stored at creation is kept; invoiceHash is used only when none was
                    // stored.
                    if (order.PIH == null)
                        order.PIH = invoiceHash;
                    order.CompletedAt = DateTime.Now;
                    order.Completed = true;
                    // The serialized payloads are cleared on completion, while the hashes and
                    // timestamps stay.
                    order.Data = null;
                    order.ChequeTask = null;
                    db.SaveChanges();
                }

                // Null when no uncompleted row matched, and nothing is saved in that case.
                return order;
            }
        }

        /// <summary>
        /// Persists the order before the request goes out, with its own hash in PIH and the
        /// preceding one in PreviousInvoiceHash. Data stays null when shiftData is null.
        /// </summary>
        public void AddRequestBeforeSend(ChequeTask chequeTask, Services.ShiftDataManager.ShiftData shiftData, DateTime createdAt, string invoiceHash, string previousInvoiceHash)
        {
            PluginContext.Log.StartMethod();
            using (var db = new PluginDbContext())
            {
                var order = new Order
                {
                    OrderId = chequeTask.OrderId,
                    CreatedAt = createdAt,
                    PIH = invoiceHash,
                    PreviousInvoiceHash = previousInvoiceHash,
                    IsRefund = chequeTask.IsRefund || chequeTask.IsCancellation,
                    Data = shiftData?.ToJsonBinary(),
                    ChequeTask = chequeTask.ToJsonBinary(),
                    Completed = false
                };
                db.Orders.Add(order);
                db.SaveChanges();
            }
        }

        public IEnumerable<EInvoice> GetNotSendedEInvoices()
        {
            using (var db = new PluginDbContext())
            {
                // Order is included because EInvoice.RequestData builds its custom-data key from
                // Order.Id.
                return db.Invoices.Include(i => i.Order).Where(i => !i.IsSent)
                    .ToList() ?? new List<EInvoice>();
            }
        }

        public int CountNotSendedEInvoices()
        {
            using (var db = new PluginDbContext())
            {
                return db.Invoices.Count(i => !i.IsSent);
            }
        }

        /// <summary>
        /// Invoices have no timestamp of their own, so their age is taken from the owning order's
        /// CreatedAt.
        /// </summary>
        public int CountStaleNotSendedEInvoices(DateTime cutoff)
        {
            using (var db = new PluginDbContext())
            {
                return db.Invoices.Count(i => !i.IsSent && i.Order.CreatedAt < cutoff);
            }
        }

        /// <summary>
        /// Flags the invoice with this Id as sent, which removes it from GetNotSendedEInvoices and
        /// the unsent counts.
        /// </summary>
        public void CompleteEInvoice(int invoiceId)
        {
            using (var db = new PluginDbContext())
            {
                var invoice = db.Invoices.Where(i => i.Id == invoiceId).FirstOrDefault();
                invoice.IsSent = true;
                db.SaveChanges();
            }
        }

        public void AddOrUpdateEInvoice(Order order, string validationStatus, string invoiceData)
        {
            PluginContext.Log.StartMethod();
            using (var db = new PluginDbContext())
            {
                // The order is reloaded in this context because the passed instance belongs to
                // another one, so its Id must exist in the database.
                var trackedOrder = db.Orders.Include(o => o.Invoice).Where(o => o.Id == order.Id).FirstOrDefault();
                if (trackedOrder.Invoice == null)
                {
                    // Order is assigned before RequestData in the initializer so the setter can
                    // build its key from Order.Id; swapping them would leave Order null at that
                    // point. The RequestData setter writes to plugin custom data at once, not on
                    // SaveChanges.
                    trackedOrder.Invoice = new EInvoice()
                    {
                        Order = trackedOrder,
                        IsSent = false,
                        ValidationStatus = validationStatus,
                        RequestData = invoiceData
                    };
                }
                else
                {
                    trackedOrder.Invoice.ValidationStatus = validationStatus;
                    trackedOrder.Invoice.RequestData = invoiceData;
                }
                db.SaveChanges();
                PluginContext.Log.FinishMethod();
            }
        }


        public int DeleteCompletedAndSentOrders(DateTime cutoff)
        {
            PluginContext.Log.StartMethod();
            using (var db = new PluginDbContext())
            {
                // Selects completed orders created before cutoff whose invoice is absent or
                // already sent, then skips the highest Id among them, so that row and its PIH
                // survive. Example: qualifying Ids 3, 8 and 12 delete 3 and 8 and keep 12.
                var ordersToDelete = db.Orders
                    .Include(o => o.Invoice)
                    .Where(o =>
                        o.CreatedAt < cutoff &&
                        o.Completed &&
                        (o.Invoice == null || o.Invoice.IsSent))
                    .OrderByDescending(o => o.Id)
                    .Skip(1)
                    .ToList();

                if (ordersToDelete.Count <= 0)
                {
                    PluginContext.Log.FinishMethod();
                    return 0;
                }


                // Invoices of the selected orders are removed in the same SaveChanges as the
                // orders.
                var invoicesToDelete = ordersToDelete.Where(o => o.Invoice != null)
                    .Select(o => o.Invoice)
                    .ToList();

                db.Invoices.RemoveRange(invoicesToDelete);
                db.Orders.RemoveRange(ordersToDelete);
                db.SaveChanges();
                PluginContext.Log.FinishMethod();
                // The count covers orders only, not the invoices removed with them.
                return ordersToDelete.Count;
            }
        }

        /// <summary>
        /// Yields a path such as OrderNumber_OrderId_SALE.xml inside the storage folder.
        /// </summary>
        public string InvoiceFileName(ChequeTask chequeTask)
        {
            return GetXmlFileName(chequeTask, transactionType =>
            {
                return String.Join("_",
                    chequeTask.OrderNumber,
                    chequeTask.OrderId,
                    transactionType);
            });
        }

        /// <summary>
        /// Uses the same parts as InvoiceFileName in a different order, for example
        /// OrderNumber_REFUND_OrderId.xml, so the two names differ for the same cheque.
        /// </summary>
        public string QRFileName(ChequeTask chequeTask)
        {
            return GetXmlFileName(chequeTask, transactionType =>
            {
                return String.Join("_",
                    chequeTask.OrderNumber,
                    transactionType,
                    chequeTask.OrderId);
            });
        }

        /// <summary>
        /// Creates the storage folder on demand, so a returned path can be written to directly.
        /// </summary>
        private string GetXmlFileName(ChequeTask chequeTask, Func<string, string> nameConstructor)
        {
            var folderPath = SettingsService.StoragePath;
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            var transactionType = TransactionType(chequeTask);

            return Path.Combine(folderPath, $"{nameConstructor(transactionType)}.xml");
        }

        /// <summary>
        /// Cancellations are filed as REFUND, matching the IsRefund rule used for order rows.
        /// </summary>
        private static string TransactionType(ChequeTask chequeTask)
        {
            return chequeTask.IsCancellation || chequeTask.IsRefund
                ? "REFUND"
                : "SALE";
        }


#region QR records

        /// <summary>
        /// Upserts by order Guid: an existing record gets the new content but keeps its IsSent flag
        /// and CreatedAt.
        /// </summary>
        public void AddOrUpdateQr(Guid orderId, string qrContent)
        {
            PluginContext.Log.StartMethod();
            using (var db = new PluginDbContext())
            {
                var entity = db.QRRecords.FirstOrDefault(q => q.OrderId == orderId);
                if (entity != null)
                {
                    entity.Content = qrContent;
                }
                else
                {
                    var record = new QRRecord { OrderId = orderId, Content = qrContent };
                    db.QRRecords.Add(record);
                }

                db.SaveChanges();
                PluginContext.Log.FinishMethod();
            }
        }

        /// <summary>
        /// Returns null when no record exists for the order.
        /// </summary>
        public string GetQrCode(Guid orderId)
        {
            PluginContext.Log.StartMethod();
            using (var db = new PluginDbContext())
            {
                var qrRecord = db.QRRecords.FirstOrDefault(q => q.OrderId == orderId);
                PluginContext.Log.FinishMethod();
                return qrRecord?.Content;
            }
        }

        public IEnumerable<QRRecord> GetNotSendedQrCodes()
        {
            using (var db = new PluginDbContext())
            {
                return db.QRRecords.Where(q => !q.IsSent)
                    .ToList() ?? new List<QRRecord>();
            }
        }

        /// <summary>
        /// A missing record is ignored; passing false puts a record back among the unsent ones.
        /// </summary>
        public  void SetQrSent(Guid orderId, bool isSent = true)
        {
            using (var db = new PluginDbContext())
            {
                var record = db.QRRecords.FirstOrDefault(q => q.OrderId == orderId);
                if (record == null)
                    return;

                record.IsSent = isSent;
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Only records that are both sent and created before cutoff are deleted; unsent ones stay
        /// whatever their age.
        /// </summary>
        public void DeleteSentAndOldQr(DateTime cutoff)
        {
            using (var db = new PluginDbContext())
            {
                var toDelete = db.QRRecords.Where(q => q.IsSent && q.CreatedAt < cutoff).ToList();
                db.QRRecords.RemoveRange(toDelete);
                db.SaveChanges();
            }
        }

        #endregion

        #region StopRetry

        /// <summary>
        /// Clears StopRetry on every flagged order, which makes those orders visible to
        /// GetNotFinishedOrders again, and returns how many were reset.
        /// </summary>
        public int ResetStopRetry()
        {
            using (var db = new PluginDbContext())
            {
                var toRetry = db.Orders.Where(o => o.StopRetry).ToList();
                foreach (var order in toRetry)
                {
                    order.StopRetry = false;
                }
                db.SaveChanges();
                return toRetry.Count;
            }
        }

        /// <summary>
        /// Looks the row up by primary key in a fresh context; if it has been deleted in the
        /// meantime, nothing happens.
        /// </summary>
        public void MarkOrderStopRetry(Order order)
        {
            using (var db = new PluginDbContext())
            {
                var entity = db.Orders.Find(order.Id);
                if (entity != null)
                {
                    entity.StopRetry = true;
                    db.SaveChanges();
                }
            }
        }

        #endregion

    }
}
