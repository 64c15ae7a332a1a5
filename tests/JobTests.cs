using System.IO;
using System.Linq;
using Resto.Front.Api;
using FrontHost;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.WinnersPlugin;
using Xunit;

namespace Tests;

/// <summary>
/// One test a job, each through the plugin as FrontHost loads it.
/// </summary>
public class JobTests
{
	[Fact]
	public void StartSubscribesAndDisposeReleases()
	{
		string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		using FrontSession s = new("", folder);
		Notifications n = s.Front.Notifications;
		Assert.True(File.Exists(Path.Combine(folder, "data.json")));
		Assert.Equal(["Winners"], s.Front.Buttons);
		Assert.Equal("Winners", Assert.Single(s.Front.PaymentSystems.Handlers).PaymentSystemName);
		Assert.All(new[] { n.OrderChanged.Handlers.Count, n.ScreenChanged.Handlers.Count, n.NavigatingToPaymentScreen.Handlers.Count, n.CashChequePrinting.Handlers.Count }, a => Assert.Equal(1, a));

		// "quit" disposes the plugin, which must take back every button, payment system and
		// notification handler it added.
		s.Run("quit");

		Assert.Empty(s.Front.Buttons);
		Assert.Empty(s.Front.PaymentSystems.Handlers);
		Assert.All(new[] { n.OrderChanged.Handlers.Count, n.ScreenChanged.Handlers.Count, n.NavigatingToPaymentScreen.Handlers.Count, n.CashChequePrinting.Handlers.Count }, a => Assert.Equal(0, a));
	}

	[Fact]
	public void ButtonFindsGuestAndAppliesChosenPromotion()
	{
		using FrontSession s = new("card:1001\n1\n");
		s.Run(FrontSession.Lines);
		s.Run("button Winners");

		string output = s.Output.ToString();
		Assert.Contains("[Клиент найден] Иван Петров\r\nБонусы: 800", output);
		Assert.Contains("Невозможно применить:\r\nСкидка 20% от 2000: сумма заказа меньше 2000", output);
		AppliedDiscount discount = Assert.Single(s.Order.Discounts);
		Assert.Equal("Neon", discount.DiscountType.Name);
		// 130 is 10% of a 1300 full sum (1170 + 130); the 20% promotion is refused because 1300 is
		// under its 2000 minimum.
		Assert.Equal(130m, discount.DiscountSum);
		Assert.Equal(1170m, s.Order.ResultSum);
		Assert.Equal("1001", WinnersPlugin.Storage.GetData(s.Order.Id).barcode);
	}

	[Fact]
	public void LinkedCardListsPromotionsAgainOrUnlinks()
	{
		using FrontSession s = new("card:1002\n\n1\n1\n2\n");
		s.Run(FrontSession.Lines);
		s.Run("button Winners");
		Assert.Empty(s.Order.Discounts);

		s.Run("button Winners");
		Assert.Equal(130m, Assert.Single(s.Order.Discounts).DiscountSum);

		s.Run("button Winners");
		Assert.Null(WinnersPlugin.Storage.GetData(s.Order.Id));
		Assert.Empty(s.Order.Discounts);
	}

	[Fact]
	public void PaymentScreenMatchesPromotionAgain()
	{
		using FrontSession s = new("card:1001\n1\n\n");
		s.Run(FrontSession.Lines);
		s.Run("button Winners");
		// Raising the percent after the button shows that going to payment asks the service again:
		// 20% of 1300 is 260.
		s.Server.Data.promotions[0].percent = 20;

		s.Run("pay");

		Assert.Equal(260m, Assert.Single(s.Order.Discounts).DiscountSum);
		// The last empty answer cancels the payment chooser, so the order is not closed.
		Assert.Equal(OrderStatus.New, s.Order.Status);
	}

	[Fact]
	public void EditingOrderReplacesDiscount()
	{
		using FrontSession s = new("card:1001\n1\n");
		s.Run(FrontSession.Lines);
		s.Run("button Winners");

		s.Run("item 1000 1 Стейк");

		// The added 1000 makes a full sum of 2300; the discount follows at 10% to 230, leaving
		// 2070.
		Assert.Equal(230m, Assert.Single(s.Order.Discounts).DiscountSum);
		Assert.Equal(2070m, s.Order.ResultSum);
	}

	[Fact]
	public void WinnersPaymentIsCappedAtBalanceAndReported()
	{
		using FrontSession s = new("2\ncard:1001\n1\n");
		s.Run(FrontSession.Lines);

		s.Run("pay");

		Assert.Equal(OrderStatus.Closed, s.Order.Status);
		// The Winners payment takes only the 800 balance; the remaining 500 of the 1300 is closed
		// as cash.
		Assert.Equal([("Winners", 800m), ("Наличные", 500m)], s.Order.Payments.Select(a => (a.Name, a.Sum)));
		Assert.Equal(0m, s.Balance("1001"));
		Assert.Equal(800m, (decimal)Assert.Single(s.Server.Data.orders)["withdrawal_amount"]);
	}

	[Fact]
	public void RefundOfWinnersPaymentIsRefused()
	{
		using FrontSession s = new("2\ncard:1002\n");
		s.Run(FrontSession.Lines);
		s.Run("pay");

		s.Run("refund");

		Assert.Contains("[Ошибка] Возврат недоступен", s.Output.ToString());
		Assert.Equal(3700m, s.Balance("1002"));
	}

	[Fact]
	public void ChequePrintingReportsLinkedOrderOnce()
	{
		using FrontSession s = new("card:1001\n\n1\n");
		s.Run(FrontSession.Lines);
		s.Run("button Winners");

		s.Run("pay");

		Assert.Equal(OrderStatus.Closed, s.Order.Status);
		// Nothing was paid in points, so the one order sent reports a withdrawal of 0.
		Assert.Equal(0m, (decimal)Assert.Single(s.Server.Data.orders)["withdrawal_amount"]);
		Assert.True(WinnersPlugin.Storage.GetData(s.Order.Id).processed);
	}
}
