/*
 * Implements the Front API payment processor for the "Winners" payment type. CollectData reads a
 * card, looks it up with Winners.FindCard and stores the customer per order in
 * WinnersPlugin.Storage. OnPaymentAdded then trims the payment item to the smaller of the order
 * sum and the customer's data value. Pay sends the order and amount to the server and marks the
 * stored record processed. Silent payment, silent cancel and return without an order throw
 * NotSupportedException, while returns and emergency cancels fail with a payment failure.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Front.Api;

namespace Resto.Front.Api.WinnersPlugin
{
    public class WinnersPaymentProcessor : IPaymentProcessor
    {

        public string PaymentSystemKey => "Winners";

        public string PaymentSystemName => "Winners";

        /// <summary>
        /// Silent payment is reported as unavailable for every sum and order.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context) => false;

        /// <summary>
        /// A record already stored for the order is reused, so the card prompt appears only while
        /// no record exists. A record with a null customer is removed and the action cancelled, so
        /// the next call asks again.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            try { 
            string error = null;
             
                var saved = WinnersPlugin.Storage.GetData(orderId);
                if (saved == null)
                {
                    var input = viewManager.ShowExtendedKeyboardDialog("Считайте или введите карту", "", true, int.MaxValue, false, false, true, true);
                    // A null dialog result ends the method quietly with nothing stored.
                    if (input == null) return;
                    // The result type depends on how the card was entered: swiped track 2, a
                    // scanned barcode, or typed text. The first non-null value is used.
                    var barcode_string = (input as Resto.Front.Api.Data.View.CardInputDialogResult)?.Track2 ??
                                             (input as Resto.Front.Api.Data.View.BarcodeInputDialogResult)?.Barcode ??
                                             (input as Resto.Front.Api.Data.View.StringInputDialogResult)?.Result;
                    if (barcode_string == null)
                        return;
                    PluginContext.Log.Info("Card " + barcode_string);

                    var res = Winners.FindCard(barcode_string, out error);
                    // A lookup error throws before anything is stored. An empty reply gives a null
                    // res with no error; it is stored, then caught by the null-customer check
                    // below.
                    if (!string.IsNullOrEmpty(error))
                    {
                        throw new Resto.Front.Api.Exceptions.PaymentActionFailedException(error);
                    }
                    WinnersPlugin.Storage.AddData(new WinnersData { customer = res,orderId=orderId,barcode= barcode_string });
                // Re-reading makes saved the stored record, since GetData returns the last record
                // for the order.
                saved = WinnersPlugin.Storage.GetData(orderId);
                }
                
                if(saved == null||saved.customer == null)
                {
                    WinnersPlugin.Storage.RemoveData(orderId);
                    throw new Resto.Front.Api.Exceptions.PaymentActionCancelledException();
                }

                // Only a value of exactly 0 is refused here. The amount charged is capped later in
                // OnPaymentAdded.
                if (saved.customer?.data == 0)
                {
                    throw new Resto.Front.Api.Exceptions.PaymentActionFailedException("Недостаточно баллов для списания");
                }
            }
            catch (Resto.Front.Api.Exceptions.PaymentActionFailedException ex)
            {
                // Failure and cancel exceptions are rethrown unchanged, failures logged. Any other
                // exception becomes a failure carrying its message.
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Resto.Front.Api.Exceptions.PaymentActionCancelledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new Resto.Front.Api.Exceptions.PaymentActionFailedException(ex.Message);
            }
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            // Emergency cancel goes through ReturnPayment, so it fails the same way.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager,
                context);
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Makes up to 5 attempts and retries only after EntityModifiedException. For example, with
        /// an order of 1500 and data 400 the item becomes 400; with data 2000 it becomes 1500; with
        /// data 0 it is deleted.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            int count = 5;
            for (int i = 0; i < count; i++)
            {
                try
                {

                    var saved = WinnersPlugin.Storage.GetData(order.Id);
                    // Without a stored customer the payment item is deleted and no further attempt
                    // is made.
                    if (saved == null || saved.customer == null)
                    {
                        // Each operation receives the order fetched again by id, not the order
                        // argument.
                        operationService.DeletePaymentItem(paymentItem, PluginContext.Operations.GetOrderById(order.Id), operationService.AuthenticateByPin("PIN_PLACEHOLDER"));
                        break;
                    }
                    decimal to_pay = Math.Min(order.ResultSum, saved?.customer?.data ?? 0);
                    if (to_pay == 0)
                    {
                        operationService.DeletePaymentItem(paymentItem, PluginContext.Operations.GetOrderById(order.Id), operationService.AuthenticateByPin("PIN_PLACEHOLDER"));
                    }
                    else
                        operationService.ChangePaymentItemSum(to_pay, 0, to_pay, paymentItem, PluginContext.Operations.GetOrderById(order.Id), operationService.AuthenticateByPin("PIN_PLACEHOLDER"));
                }
                catch (EntityModifiedException)
                {
                    // Waits 100 ms and starts the next attempt from a fresh read. After the fifth
                    // failure the loop ends without an exception.
                    System.Threading.Thread.Sleep(100);
                    continue;
                }
                break;
            }
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Requires the record stored by CollectData. The order sent is built by
        /// WinnersPlugin.GetWinnersOrder from a copy fetched by id, with sum as the withdrawal
        /// amount.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {

                var saved = WinnersPlugin.Storage.GetData(order.Id);
                if(saved == null)
                {
                    throw new Resto.Front.Api.Exceptions.PaymentActionFailedException("Клиент не привязан");
                }
                string error = null;

                var saved_order = WinnersPlugin.GetWinnersOrder(PluginContext.Operations.GetOrderById(order.Id));
                
                Winners.SendOrder(saved.barcode, saved_order,sum, out error);
                // Any non-empty error becomes a failure, which the catch below logs and rethrows.
                if (!string.IsNullOrEmpty(error))
                {
                    throw new Resto.Front.Api.Exceptions.PaymentActionFailedException(error);
                }
                else
                {
                    // withdraw_amount and processed are set only after the service has accepted
                    // the order, so a failed send leaves no withdrawal for the cheque to report.
                    saved.withdraw_amount = sum;
                    saved.processed = true;
                    // Saving the list writes the change made in place on the record returned by
                    // GetData.
                    WinnersPlugin.Storage.Save();
                }
            }
            catch (Resto.Front.Api.Exceptions.PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is logged in full and turned into a failure carrying its
                // message.
                PluginContext.Log.Error(ex.ToString());
                throw new Resto.Front.Api.Exceptions.PaymentActionFailedException(ex.Message);
            }
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            // Every return fails with a fixed message and makes no server call.
            throw new PaymentActionFailedException("Возврат недоступен") ;
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotSupportedException();
        }
    }
}
