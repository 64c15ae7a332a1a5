/*
 * Connects a loyalty card service to the order edit and payment flows of the front. A button on
 * the order screen reads a guest card and stores a WinnersData record for the order in the static
 * Storage. It then fetches the promotions available for the current cart and applies the chosen
 * one as a flexible sum discount of the configured type. Before payment, a promotion already
 * chosen is requested again for the changed cart and applied again. When the cash cheque prints,
 * the order is sent once with the card barcode, and Dispose releases every subscription kept on a
 * stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.WinnersPlugin;

[PluginLicenseModuleId(21016318)]
public partial class WinnersPlugin : IFrontPlugin, IDisposable, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<IScreen>
{
	/// <summary>
	/// Registered as a payment system in the constructor; its behavior lives in
	/// WinnersPaymentProcessor.
	/// </summary>
	private readonly WinnersPaymentProcessor paymentProcessor;

	/// <summary>
	/// Holds the result of every registration; a stack lets Dispose release them in reverse order.
	/// </summary>
	private readonly Stack<IDisposable> subscriptions = [];

	/// <summary>
	/// Static store keyed by order id and shared with the static helpers; each new plugin instance
	/// replaces it.
	/// </summary>
	public static ListStorage<WinnersData> Storage { get; set; }

	/// <summary>
	/// Looked up again on every access by matching the discount_type setting against the names of
	/// the front's discount types; null when nothing matches or the list is null.
	/// </summary>
	public static IDiscountType Discount
	{
		get
		{
			IReadOnlyList<IDiscountType> discountTypes = PluginContext.Operations.GetDiscountTypes();
			if (discountTypes != null)
			{
				return discountTypes.FirstOrDefault((IDiscountType a) => a.Name == Properties.Settings.Default.discount_type);
			}
			return null;
		}
	}

	public WinnersPlugin()
	{
		// Set before any subscription, so the handlers never run while it is unassigned.
		Storage = new ListStorage<WinnersData>("data.json");
		paymentProcessor = new();
		subscriptions.Push(PluginContext.Operations.AddButtonToOrderEditScreen("Winners", WinnersButtonClick));
		subscriptions.Push(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigatingToPaymentScreen));
		subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor));
		subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(CashChequePrinting));
		subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));
		subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));
	}

	/// <summary>
	/// Runs as a cash cheque prints; returning null adds nothing to the cheque.
	/// </summary>
	private CashCheque? CashChequePrinting(Guid orderId)
	{
		WinnersData data = Storage.GetData(orderId);
		// A missing record gives null rather than false, so orders with no card are skipped;
		// processed keeps a reprint from sending the order again.
		if (data?.processed == false)
		{
			WinnersOrder order = WinnersPlugin.GetWinnersOrder(PluginContext.Operations.GetOrderById(orderId));
			// Any error output from the send is discarded.
			Winners.SendOrder(data.barcode, order, data.withdraw_amount, out _);
			data.processed = true;
		}
		return null;
	}

	/// <summary>
	/// Maps non-deleted product items and their non-deleted modifiers and leaves out other root
	/// items. The table is the number of the order's first table, or null when the order has none.
	/// </summary>
	public static WinnersOrder GetWinnersOrder(IOrder order)
	{
		return new WinnersOrder
		{
			id = order.Id,
			number = order.Number,
			table = order.Tables.FirstOrDefault()?.Number,
			date = order.OpenTime,
			cashier = order.Cashier?.Name,
			waiter = order.Waiter?.Name,
			result_sum = order.FullSum,
			full_sum = order.ResultSum,
			items = (from a in order.Items.Where((IOrderRootItem a) => !a.Deleted)
				where a is IOrderProductItem
				select a as IOrderProductItem).Select(delegate(IOrderProductItem a)
			{
				return new WinnersOrderItem
				{
					id = a.Product.Id,
					name = a?.Product.Name,
					number = a?.Product.Number,
					price = a?.Price,
					quantity = a?.Amount,
					result_sum = a?.ResultSum,
					modifiers = a?.AssignedModifiers.Where((IOrderModifierItem x) => !x.Deleted).Select(delegate(IOrderModifierItem b)
					{
						return new WinnersModifierItem
						{
							id = b.Product.Id,
							name = b?.Product.Name,
							number = b?.Product.Number,
							price = b?.Price,
							quantity = b?.Amount,
							result_sum = b?.ResultSum
						};
					})
				};
			}).ToList()
		};
	}

	/// <summary>
	/// Refreshes a promotion already chosen for this order, so the discount follows cart changes
	/// made since the choice.
	/// </summary>
	private void NavigatingToPaymentScreen((IOrder order, IPointOfSale pos, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context) ctx)
	{
		WinnersData? data = Storage.GetData(ctx.order.Id);
		// Orders with no stored card are left untouched.
		if (data == null)
		{
			return;
		}
		WinnersOrder winnersOrder = WinnersPlugin.GetWinnersOrder(ctx.order);
		if (data.action != null)
		{
			// Error output from this request is ignored.
			ActionResponse actions = Winners.GetActions(data.barcode, winnersOrder, out var _);
			// The promotion is matched again by promotion_id; if this cart no longer offers it,
			// action becomes null and SetAction then applies nothing.
			data.action = actions.data.available.FirstOrDefault((Available a) => a.promotion_id == data.action.promotion_id);
			data.sum = ctx.order.ResultSum;
			SetAction(ctx.order, ctx.operationService);
		}
	}

	/// <summary>
	/// Handler for the order screen button; every exception is logged and none is shown to the
	/// cashier.
	/// </summary>
	private void WinnersButtonClick((IOrder order, IOperationService operationService, IViewManager viewManager) ctx)
	{
		try
		{
			WinnersData data = Storage.GetData(ctx.order.Id);
			// With a card already bound, choosing the promotions list falls through to the
			// promotions step below, past the card prompt.
			if (data != null)
			{
				// Index 0 lists promotions, 1 unbinds the guest and clears its discount, -1 cancels.
				int choice = ctx.viewManager.ShowChooserPopup("Выбери действие", new List<string> { "Список акций", "Отвязать клиента" });
				if (choice == -1)
				{
					return;
				}
				if (choice == 1)
				{
					Storage.RemoveData(ctx.order.Id);
					WinnersPlugin.ClearDiscount(ctx.operationService, ctx.order);
					return;
				}
			}
			if (data == null)
			{
				IInputDialogResult inputDialogResult = ctx.viewManager.ShowExtendedKeyboardDialog("Считайте или введите карту", "", true);
				if (inputDialogResult == null)
				{
					return;
				}
				// Takes the magnetic track2 first, then a scanned barcode, then typed text; any
				// other result type leaves text null and ends the flow.
				string text = (inputDialogResult as CardInputDialogResult)?.Track2 ?? (inputDialogResult as BarcodeInputDialogResult)?.Barcode ?? (inputDialogResult as StringInputDialogResult)?.Result;
				if (text == null)
				{
					return;
				}
				PluginContext.Log.Info("Card " + text);
				CustomerResponse customerResponse = Winners.FindCard(text, out var error);
				if (!string.IsNullOrEmpty(error))
				{
					ctx.viewManager.ShowErrorPopup(error);
					return;
				}
				if (customerResponse == null)
				{
					return;
				}
				// The value that was read or typed is saved as barcode and reused for every later
				// request about this order.
				Storage.AddData(new WinnersData
				{
					customer = customerResponse,
					orderId = ctx.order.Id,
					barcode = text
				});
				// Read back from Storage so data is set for the steps below.
				data = Storage.GetData(ctx.order.Id);
			}
			// customer.data is shown as the guest's bonus balance.
			ctx.viewManager.ShowOkPopup("Клиент найден", data.customer.message + "\r\nБонусы: " + data.customer.data.ToString() + "\r\n\r\n");
			WinnersOrder winnersOrder = WinnersPlugin.GetWinnersOrder(ctx.order);
			ActionResponse actions = Winners.GetActions(data.barcode, winnersOrder, out var actionsError);
			if (!string.IsNullOrEmpty(actionsError))
			{
				ctx.viewManager.ShowErrorPopup(actionsError);
				return;
			}
			// When nothing applies, each reason appears on its own line as "name: first error";
			// the count check gives Aggregate at least one element.
			if (actions.data.not_available.Count > 0 && actions.data.available.Count == 0)
			{
				string message = (from a in actions.data.not_available
					select a.name + ": " + a.availability_errors.FirstOrDefault()?.error).Aggregate((string a, string b) => a + "\r\n" + b);
				ctx.viewManager.ShowOkPopup("Информация", message);
			}
			// Stops when no promotion is available.
			if (actions.data.available.Count <= 0)
			{
				return;
			}
			string unavailable = string.Empty;
			if (actions.data.not_available.Count > 0)
			{
				unavailable = (from a in actions.data.not_available
					select a.name + ": " + a.availability_errors.FirstOrDefault()?.error).Aggregate((string a, string b) => a + "\r\n" + b);
			}
			// The title lists the unavailable promotions under the prompt, and each available
			// promotion is offered by name; a null result leaves the order unchanged.
			Available available = ctx.viewManager.ShowChooserPopup("Выберите акцию" + (string.IsNullOrEmpty(unavailable) ? string.Empty : $"\r\nНевозможно применить:\r\n{unavailable}"), actions.data.available, (Available a) => a.name);
			if (available != null)
			{
				data.action = available;
				data.sum = ctx.order.ResultSum;
				SetAction(ctx.order, ctx.operationService);
			}
		}
		catch (Exception ex)
		{
			PluginContext.Log.Error(ex.ToString());
		}
	}

	/// <summary>
	/// Applies the stored promotion's discount, taken as its cart.result_sum minus cart.full_sum.
	/// </summary>
	private void SetAction(IOrder order, IOperationService os)
	{
		WinnersData data = Storage.GetData(order.Id);
		if (data.sum == data.sum)
		{
			// With no stored action, nothing is applied and any existing discount stays.
			Available action = data.action;
			if (action != null)
			{
				// For example, a result_sum of 1000 and a full_sum of 850 give 150; the reverse
				// gives -150, which SetDiscount turns into no discount.
				SetDiscount(action.cart.result_sum - action.cart.full_sum, order, os);
			}
			return;
		}
		WinnersOrder cart = WinnersPlugin.GetWinnersOrder(order);
		ActionResponse actions = Winners.GetActions(data.barcode, cart, out var error);
		if (!string.IsNullOrEmpty(error))
		{
			PluginContext.Operations.AddErrorMessage(error, "Winners");
			return;
		}
		Available matchedAction = actions.data.available.FirstOrDefault((Available a) => a.name == data.action?.name);
		data.action = matchedAction;
		data.sum = order.ResultSum;
		if (matchedAction != null)
		{
			SetDiscount(matchedAction.cart.result_sum - matchedAction.cart.full_sum, order, os);
		}
	}

	/// <summary>
	/// Applies discount_sum as one flexible sum discount of the configured type and removes any
	/// earlier discount of that type first.
	/// </summary>
	public static void SetDiscount(decimal discount_sum, IOrder order, IOperationService os)
	{
		// Only the first applied discount is compared, so an identical Winners discount listed
		// after another one is still removed and added again.
		IAppliedDiscountItem discount = order.AppliedDiscounts.FirstOrDefault();
		if (discount != null && discount.Discount.DiscountType.Id == WinnersPlugin.Discount.Id && discount.DiscountSum == discount_sum)
		{
			PluginContext.Log.Info("Скидка уже присутствует");
			return;
		}
		// Orders already at Bill status are not edited.
		if (order.Status == OrderStatus.Bill)
		{
			return;
		}
		WinnersPlugin.ClearDiscount(os, order);
		PluginContext.Log.Info("SetDiscount sum: " + discount_sum);
		PluginContext.Log.Info("DiscountType: " + WinnersPlugin.Discount?.Name);
		try
		{
			// A zero or negative sum clears the Winners discount and adds none.
			if (discount_sum > 0m)
			{
				// The order is fetched again because ClearDiscount may have just changed it, and
				// the change is authorized by PIN.
				os.AddFlexibleSumDiscount(discount_sum, WinnersPlugin.Discount, PluginContext.Operations.GetOrderById(order.Id), os.AuthenticateByPin("YOUR_PIN"));
			}
		}
		catch (Exception ex)
		{
			// Failures are logged and also shown in the front's error messages under "Winners".
			PluginContext.Log.Error(ex.ToString());
			PluginContext.Operations.AddErrorMessage(ex.Message, "Winners");
		}
	}

	/// <summary>
	/// Removes the first discount of the configured type unless the order is at Bill status;
	/// exceptions are only logged.
	/// </summary>
	internal static void ClearDiscount(IOperationService os, IOrder order)
	{
		try
		{
			// The status is read from a freshly fetched copy of the order, not from the one passed
			// in.
			if (PluginContext.Operations.GetOrderById(order.Id).Status != OrderStatus.Bill)
			{
				PluginContext.Log.Info("ClearDiscount");
				IAppliedDiscountItem? appliedDiscountItem = PluginContext.Operations.GetOrderById(order.Id).AppliedDiscounts.FirstOrDefault((IAppliedDiscountItem a) => a.Discount.DiscountType.Id == WinnersPlugin.Discount.Id);
				if (appliedDiscountItem?.Discount != null)
				{
					os.DeleteDiscount(order.AppliedDiscounts.FirstOrDefault((IAppliedDiscountItem a) => a.Discount.DiscountType.Id == WinnersPlugin.Discount.Id)?.Discount, PluginContext.Operations.GetOrderById(order.Id), os.AuthenticateByPin("YOUR_PIN"));
				}
			}
		}
		catch (Exception ex)
		{
			PluginContext.Log.Error(ex.ToString());
		}
	}

	/// <summary>
	/// Releases the last registration first.
	/// </summary>
	public void Dispose()
	{
		while (subscriptions.Count > 0)
		{
			subscriptions.Pop().Dispose();
		}
	}

	/// <summary>
	/// Observer errors and completion are ignored.
	/// </summary>
	public void OnError(Exception error)
	{
	}

	public void OnCompleted()
	{
	}

	/// <summary>
	/// Keeps the screen the front reports as current.
	/// </summary>
	public void OnNext(IScreen value)
	{
		CurrentScreen = value;
	}

	/// <summary>
	/// Runs the pre-payment refresh for the current order; pos and context are passed as null
	/// because NavigatingToPaymentScreen uses only the order and the operation service.
	/// </summary>
	private void EditCurrentOrder((IOrder order, IOperationService operationService, IViewManager viewManager) ctx)
	{
		try
		{
			PluginContext.Log.Info("Try edit current order");
			NavigatingToPaymentScreen((ctx.order, null, ctx.operationService, ctx.viewManager, null));
		}
		catch (Exception ex)
		{
			PluginContext.Log.Error(ex.ToString());
		}
	}

	/// <summary>
	/// Updated by OnNext whenever the screen changes.
	/// </summary>
	private IScreen CurrentScreen { get; set; }
}
