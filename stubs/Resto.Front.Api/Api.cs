// Stand-in for the POS front's plugin API assembly (Resto.Front.Api), which cannot be had here.
// It holds only the types and members that the Winners plugin and the front stand-in (stubs/FrontHost)
// call, written from those callers. The front program sets PluginContext and implements the interfaces.
using System;
using System.Collections.Generic;
using System.IO;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
	public interface IFrontPlugin : IDisposable
	{
	}

	public static class PluginContext
	{
		public static IOperationService Operations { get; set; }

		public static Notifications Notifications { get; set; }

		public static Log Log { get; set; }

		public static Integration Integration { get; set; }
	}

	/// <summary>
	/// This stub log has only Info and Error, while the API's plugin log also offers Warn and
	/// Debug.
	/// </summary>
	public class Log(TextWriter writer)
	{
		public void Info(string message) => writer.WriteLine("INFO  " + message);

		public void Error(string message) => writer.WriteLine("ERROR " + message);
	}

	public class Integration(string dataStorageDirectoryPath)
	{
		public string GetDataStorageDirectoryPath() => dataStorageDirectoryPath;
	}

	/// <summary>
	/// Handlers in the order of subscription; each stays until its subscription is disposed.
	/// </summary>
	public class Subscriptions<THandler>
	{
		private readonly List<THandler> handlers = [];

		public IReadOnlyList<THandler> Handlers => handlers.ToArray();

		public IDisposable Subscribe(THandler handler)
		{
			handlers.Add(handler);
			return new Subscription(() => handlers.Remove(handler));
		}

		private sealed class Subscription(Action dispose) : IDisposable
		{
			public void Dispose() => dispose();
		}
	}

	public class Observable<T> : Subscriptions<IObserver<T>>, IObservable<T>
	{
		public void OnNext(T value)
		{
			foreach (IObserver<T> observer in Handlers)
			{
				observer.OnNext(value);
			}
		}
	}

	public class Notifications
	{
		public Observable<EntityChangedEventArgs<IOrder>> OrderChanged { get; } = new();

		public Observable<IScreen> ScreenChanged { get; } = new();

		public Subscriptions<Action<(IOrder order, IPointOfSale pos, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)>> NavigatingToPaymentScreen { get; } = new();

		public Subscriptions<Func<Guid, CashCheque>> CashChequePrinting { get; } = new();
	}

	public interface IOperationService
	{
		IOrder GetOrderById(Guid orderId);

		IReadOnlyList<IDiscountType> GetDiscountTypes();

		IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback);

		IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);

		/// <summary>
		/// Runs the editor on the order open on the order edit screen. Returns false, running nothing,
		/// when no order is open or another plugin call is running.
		/// </summary>
		bool TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> editor);

		ICredentials AuthenticateByPin(string pin);

		void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);

		void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal sumToPay, IPaymentItem paymentItem, IOrder order, ICredentials credentials);

		void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials);

		void DeleteDiscount(IDiscount discount, IOrder order, ICredentials credentials);

		void AddErrorMessage(string message, string source);
	}

	public interface IPaymentProcessor
	{
		string PaymentSystemKey { get; }

		string PaymentSystemName { get; }

		bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);

		void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

		void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

		void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

		void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

		bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

		void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

		void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

		void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

		void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
	}
}

namespace Resto.Front.Api.Attributes
{
	[AttributeUsage(AttributeTargets.Class)]
	public class PluginLicenseModuleIdAttribute(int moduleId) : Attribute
	{
		public int ModuleId { get; } = moduleId;
	}
}

namespace Resto.Front.Api.Exceptions
{
	public class PaymentActionFailedException(string message) : Exception(message)
	{
	}

	public class PaymentActionCancelledException : Exception
	{
	}

	public class EntityModifiedException : Exception
	{
	}
}

namespace Resto.Front.Api.Data.Common
{
	public class EntityChangedEventArgs<T>(T entity) : EventArgs
	{
		public T Entity { get; } = entity;
	}
}

namespace Resto.Front.Api.Data.Orders
{
	public enum OrderStatus
	{
		New,
		Bill,
		Closed
	}

	public interface IOrder
	{
		Guid Id { get; }

		int Number { get; }

		IReadOnlyList<Organization.Sections.ITable> Tables { get; }

		DateTime OpenTime { get; }

		IUser Cashier { get; }

		IUser Waiter { get; }

		decimal FullSum { get; }

		decimal ResultSum { get; }

		IReadOnlyList<IOrderRootItem> Items { get; }

		IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts { get; }

		OrderStatus Status { get; }
	}

	public interface IProduct
	{
		Guid Id { get; }

		string Name { get; }

		string Number { get; }
	}

	public interface IOrderItem
	{
		bool Deleted { get; }

		IProduct Product { get; }

		decimal Price { get; }

		decimal Amount { get; }

		decimal ResultSum { get; }
	}

	public interface IOrderRootItem : IOrderItem
	{
	}

	public interface IOrderModifierItem : IOrderItem
	{
	}

	public interface IOrderProductItem : IOrderRootItem
	{
		IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
	}

	public interface IDiscountType
	{
		Guid Id { get; }

		string Name { get; }
	}

	public interface IDiscount
	{
		IDiscountType DiscountType { get; }
	}

	public interface IAppliedDiscountItem
	{
		IDiscount Discount { get; }

		decimal DiscountSum { get; }
	}
}

namespace Resto.Front.Api.Data.Organization
{
	public interface IReceiptPrinter
	{
	}

	public interface IPointOfSale
	{
	}
}

namespace Resto.Front.Api.Data.Organization.Sections
{
	public interface ITable
	{
		int Number { get; }
	}
}

namespace Resto.Front.Api.Data.Payments
{
	public interface IPaymentItem
	{
	}

	public interface IPaymentDataContext
	{
	}
}

namespace Resto.Front.Api.Data.Security
{
	public interface IUser
	{
		string Name { get; }
	}

	public interface ICredentials
	{
	}
}

namespace Resto.Front.Api.Data.Screens
{
	public interface IScreen
	{
	}

	public interface IOrderEditScreen : IScreen
	{
	}
}

namespace Resto.Front.Api.Data.Cheques
{
	public class CashCheque
	{
	}
}

namespace Resto.Front.Api.Data.View
{
	public interface IInputDialogResult
	{
	}

	public class CardInputDialogResult(string track2) : IInputDialogResult
	{
		public string Track2 { get; } = track2;
	}

	public class BarcodeInputDialogResult(string barcode) : IInputDialogResult
	{
		public string Barcode { get; } = barcode;
	}

	public class StringInputDialogResult(string result) : IInputDialogResult
	{
		public string Result { get; } = result;
	}
}

namespace Resto.Front.Api.OperationContexts
{
	public interface INavigatingToPaymentScreenOperationContext
	{
	}
}

namespace Resto.Front.Api.UI
{
	public interface IViewManager
	{
		IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool enableCardSlider, int maxLength = int.MaxValue, bool capitalize = false, bool isMultiline = false, bool enableBarcode = false, bool enableTrack2 = false);

		/// <summary>
		/// Returns the index of the chosen item, or -1 when cancelled.
		/// </summary>
		int ShowChooserPopup(string title, IReadOnlyList<string> items);

		/// <summary>
		/// Returns the chosen item, or default when cancelled.
		/// </summary>
		T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> caption);

		void ShowOkPopup(string title, string message);

		void ShowErrorPopup(string message);
	}
}
