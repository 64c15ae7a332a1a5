// Stand-in for the POS front program, which cannot be had here: it keeps orders in memory, loads the
// Winners plugin the way the front does, serves the plugin's operations and notifications, and reads
// typed commands and the cashier's answers. It runs one plugin call at a time. The front's own licence
// check is neither performed nor granted here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace FrontHost;

public class Front : IOperationService
{
	public const string Help = """
		Команды:
		  item PRICE AMOUNT NAME  добавить строку в заказ
		  mod PRICE AMOUNT NAME   добавить модификатор к последней строке
		  del N                   удалить строку N
		  button CAPTION          нажать кнопку плагина (button Winners)
		  bill                    напечатать пречек
		  pay                     оплатить и закрыть заказ
		  refund                  вернуть внешние оплаты закрытого заказа
		  show                    показать заказ
		  new                     новый заказ
		  quit                    выход
		Ответы в диалогах: пустая строка - отмена, card:TEXT - карта, barcode:TEXT - штрихкод.
		""";

	private readonly TextWriter output;
	private readonly ConsoleViewManager viewManager;
	private readonly User cashier = new("Кассир");
	private readonly Table table = new(1);
	private readonly List<DiscountType> discountTypes = [new("Neon"), new("Сотрудник")];
	private readonly Dictionary<string, Product> products = [];
	private readonly Subscriptions<(string caption, Action<(IOrder, IOperationService, IViewManager)> callback)> buttons = new();
	private bool pluginCallRunning;

	public Notifications Notifications { get; } = new();

	public Subscriptions<IPaymentProcessor> PaymentSystems { get; } = new();

	public List<Order> Orders { get; } = [];

	public Order Order => Orders.Last();

	public IScreen Screen { get; private set; }

	public IFrontPlugin Plugin { get; private set; }

	public IReadOnlyList<string> Buttons => buttons.Handlers.Select(a => a.caption).ToList();

	public Front(TextReader input, TextWriter output, string dataFolder)
	{
		this.output = output;
		viewManager = new ConsoleViewManager(input, output);
		Directory.CreateDirectory(dataFolder);
		PluginContext.Operations = this;
		PluginContext.Notifications = Notifications;
		PluginContext.Log = new Log(new StreamWriter(new FileStream(Path.Combine(dataFolder, "plugin.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true });
		PluginContext.Integration = new Integration(dataFolder);
		Plugin = new Resto.Front.Api.WinnersPlugin.WinnersPlugin();
		OpenOrder();
	}

	/// <summary>
	/// Runs one typed command; false once the front is to stop.
	/// </summary>
	public bool Execute(string line)
	{
		string[] words = line.Trim().Split([' '], 4, StringSplitOptions.RemoveEmptyEntries);
		try
		{
			switch (words.FirstOrDefault())
			{
				case null:
					break;
				case "quit":
					Plugin.Dispose();
					return false;
				case "new":
					OpenOrder();
					break;
				case "show":
					Print("Заказ");
					break;
				case "refund":
					Refund();
					break;
				case var _ when Order.Status == OrderStatus.Closed:
					viewManager.ShowErrorPopup("Заказ закрыт: new - новый заказ");
					break;
				case "item":
					Product product = Product(words[3]);
					Change(Order, o => o.Lines.Add(new OrderItem(product, Number(words[1]), Number(words[2]))));
					break;
				case "mod":
					Product modifier = Product(words[3]);
					Change(Order, o => o.Lines.Last().Modifiers.Add(new OrderItem(modifier, Number(words[1]), Number(words[2]))));
					break;
				case "del":
					Change(Order, o => o.Lines[int.Parse(words[1]) - 1].Deleted = true);
					break;
				case "button":
					string caption = line.Trim().Substring("button".Length).Trim();
					var button = buttons.Handlers.First(a => a.caption == caption);
					CallPlugin(() => button.callback((Order, this, viewManager)));
					break;
				case "bill":
					Change(Order, o => o.Status = OrderStatus.Bill);
					Print("Пречек");
					break;
				case "pay":
					Pay();
					break;
				default:
					output.WriteLine(Help);
					break;
			}
		}
		catch (Exception ex)
		{
			viewManager.ShowErrorPopup(ex.Message);
		}
		return true;
	}

	private void OpenOrder()
	{
		Orders.Add(new Order(Orders.Count + 1, cashier, table));
		ShowScreen(new OrderEditScreen());
	}

	private void ShowScreen(IScreen screen)
	{
		Screen = screen;
		Notifications.ScreenChanged.OnNext(screen);
	}

	private Product Product(string name)
	{
		if (!products.TryGetValue(name, out Product product))
		{
			products[name] = product = new Product(name, (products.Count + 1).ToString());
		}
		return product;
	}

	private static decimal Number(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);

	private void Change(IOrder order, Action<Order> change)
	{
		change((Order)order);
		Notifications.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
	}

	/// <summary>
	/// The front runs one plugin call at a time.
	/// </summary>
	private void CallPlugin(Action call)
	{
		pluginCallRunning = true;
		try
		{
			call();
		}
		finally
		{
			pluginCallRunning = false;
		}
	}

	private void Pay()
	{
		try
		{
			// The point of sale and the operation context reach the plugin as null in this stub
			// and in the payment calls below, while the front passes its real ones, so plugin code
			// that reads them behaves differently here.
			CallPlugin(() => Notifications.NavigatingToPaymentScreen.Handlers.ToList().ForEach(a => a((Order, null, this, viewManager, null))));
		}
		catch (Exception ex)
		{
			viewManager.ShowErrorPopup(ex.Message);
			return;
		}
		ShowScreen(new Screen("Оплата"));
		IReadOnlyList<IPaymentProcessor> systems = PaymentSystems.Handlers;
		while (Order.Due > 0)
		{
			int choice = viewManager.ShowChooserPopup($"К оплате: {Order.Due}", ["Наличные", .. systems.Select(a => a.PaymentSystemName)]);
			if (choice < 0)
			{
				CancelPayments();
				return;
			}
			if (choice == 0)
			{
				break;
			}
			IPaymentProcessor processor = systems[choice - 1];
			try
			{
				// Guid.Empty is passed as the payment type id here and in ReturnPayment below,
				// while the front passes the id of the payment type chosen, so a processor can't
				// tell payment types apart in this stub.
				CallPlugin(() => processor.CollectData(Order.Id, Guid.Empty, cashier, null, viewManager, null));
				PaymentItem item = new(processor, Order.Due);
				Change(Order, o => o.Payments.Add(item));
				CallPlugin(() => processor.OnPaymentAdded(Order, item, cashier, this, null, viewManager, null));
			}
			catch (PaymentActionCancelledException)
			{
			}
			catch (PaymentActionFailedException ex)
			{
				viewManager.ShowErrorPopup(ex.Message);
			}
		}
		try
		{
			foreach (PaymentItem item in Order.Payments.Where(a => a.Processor != null))
			{
				CallPlugin(() => item.Processor.Pay(item.Sum, Order, item, item.Id, null, cashier, this, null, viewManager, null));
			}
		}
		catch (PaymentActionFailedException ex)
		{
			viewManager.ShowErrorPopup(ex.Message);
			CancelPayments();
			return;
		}
		if (Order.Due > 0)
		{
			Order.Payments.Add(new PaymentItem(null, Order.Due));
		}
		Change(Order, o => o.Status = OrderStatus.Closed);
		// This stub calls each handler but drops the CashCheque it returns and prints nothing from
		// it, while the front puts the returned cheque content into the printed cheque.
		CallPlugin(() => Notifications.CashChequePrinting.Handlers.ToList().ForEach(a => a(Order.Id)));
		Print("Чек");
		ShowScreen(new Screen("Заказ закрыт"));
	}

	private void CancelPayments()
	{
		Change(Order, o => o.Payments.Clear());
		ShowScreen(new OrderEditScreen());
	}

	private void Refund()
	{
		if (Order.Status != OrderStatus.Closed)
		{
			viewManager.ShowErrorPopup("Заказ не закрыт");
			return;
		}
		foreach (PaymentItem item in Order.Payments.Where(a => a.Processor != null))
		{
			try
			{
				CallPlugin(() => item.Processor.ReturnPayment(item.Sum, Order.Id, Guid.Empty, item.Id, null, cashier, null, viewManager, null));
				viewManager.ShowOkPopup("Возврат", $"{item.Name}: {item.Sum} возвращено");
			}
			catch (PaymentActionFailedException ex)
			{
				viewManager.ShowErrorPopup(ex.Message);
			}
		}
	}

	private void Print(string title)
	{
		output.WriteLine($"{title} №{Order.Number}, стол {table.Number}, {Order.Status}");
		for (int i = 0; i < Order.Lines.Count; i++)
		{
			output.WriteLine($"  {i + 1}. {Order.Lines[i]}");
			Order.Lines[i].Modifiers.ForEach(a => output.WriteLine($"     + {a}"));
		}
		Order.Discounts.ForEach(a => output.WriteLine($"  Скидка {a.DiscountType.Name}: {a.DiscountSum}"));
		Order.Payments.ForEach(a => output.WriteLine($"  Оплата {a.Name}: {a.Sum}"));
		output.WriteLine($"  Сумма: {Order.FullSum}, итого: {Order.ResultSum}");
	}

	public IOrder GetOrderById(Guid orderId) => Orders.First(a => a.Id == orderId);

	public IReadOnlyList<IDiscountType> GetDiscountTypes() => discountTypes;

	public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder, IOperationService, IViewManager)> callback) => buttons.Subscribe((caption, callback));

	public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor) => PaymentSystems.Subscribe(paymentProcessor);

	public bool TryEditCurrentOrder(Action<(IOrder, IOperationService, IViewManager)> editor)
	{
		if (pluginCallRunning || Screen is not IOrderEditScreen)
		{
			return false;
		}
		CallPlugin(() => editor((Order, this, viewManager)));
		return true;
	}

	/// <summary>
	/// Any PIN, empty or wrong included, gives the one cashier in this stub, while the front
	/// authenticates the PIN against its users.
	/// </summary>
	public ICredentials AuthenticateByPin(string pin) => cashier;

	/// <summary>
	/// The credentials passed to this and the discount calls below are ignored in this stub, while
	/// the front checks that user's rights before changing the order.
	/// </summary>
	public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => Change(order, o => o.Payments.Remove((PaymentItem)paymentItem));

	public void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal sumToPay, IPaymentItem paymentItem, IOrder order, ICredentials credentials) => Change(order, o => ((PaymentItem)paymentItem).Sum = sum);

	public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials) => Change(order, o => o.Discounts.Add(new AppliedDiscount(discountType ?? throw new ArgumentNullException(nameof(discountType)), sum)));

	public void DeleteDiscount(IDiscount discount, IOrder order, ICredentials credentials) => Change(order, o => o.Discounts.Remove((AppliedDiscount)discount));

	public void AddErrorMessage(string message, string source) => output.WriteLine($"[{source}] {message}");

	public static int Main()
	{
		Front front = new(Console.In, Console.Out, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginData"));
		Console.WriteLine("Плагины: " + front.Plugin.GetType().FullName + "\n" + Help);
		while (front.Execute(Console.ReadLine() ?? "quit"))
		{
		}
		return 0;
	}
}
