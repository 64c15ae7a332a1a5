using System;
using System.IO;
using FrontHost;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.WinnersPlugin;
using Resto.Front.Api.WinnersPlugin.Properties;
using Xunit;

namespace Tests;

/// <summary>
/// The rules and error paths that the jobs rest on.
/// </summary>
public class RuleTests
{
	[Fact]
	public void UnknownCardOrEmptyAnswerAtButtonKeepsNothing()
	{
		using FrontSession s = new("card:9999\n\n");
		s.Run(FrontSession.Lines);

		// The first press answers with the unknown card, so nothing is stored for the order.
		s.Run("button Winners");
		Assert.Contains("[Ошибка] Карта не найдена", s.Output.ToString());
		Assert.Null(WinnersPlugin.Storage.GetData(s.Order.Id));

		// The second press gets an empty answer, which must also store nothing and report no
		// client.
		s.Run("button Winners");
		Assert.Null(WinnersPlugin.Storage.GetData(s.Order.Id));
		Assert.DoesNotContain("Клиент найден", s.Output.ToString());
	}

	[Fact]
	public void PromotionBelowMinimumShowsReasonAndNoDiscount()
	{
		using FrontSession s = new("card:1001\n");
		// Only the promotion with the 2000 minimum remains, so its reason is shown and no discount
		// is applied.
		s.Server.Data.promotions.RemoveAt(0);
		s.Run(FrontSession.Lines);

		s.Run("button Winners");

		Assert.Contains("[Информация] Скидка 20% от 2000: сумма заказа меньше 2000", s.Output.ToString());
		Assert.Empty(s.Order.Discounts);
	}

	[Fact]
	public void OrderInBillStatusKeepsDiscount()
	{
		using FrontSession s = new("card:1001\n1\n");
		s.Run(FrontSession.Lines);
		s.Run("button Winners", "bill");

		// An item added while the order is in bill status must still carry the discount.
		s.Run("item 1000 1 Стейк");

		Assert.Equal(130m, Assert.Single(s.Order.Discounts).DiscountSum);
	}

	[Fact]
	public void ZeroBalanceFailsWinnersPayment()
	{
		using FrontSession s = new("2\ncard:1003\n\n");
		s.Run(FrontSession.Lines);

		s.Run("pay");

		Assert.Contains("[Ошибка] Недостаточно баллов для списания", s.Output.ToString());
		Assert.Empty(s.Order.Payments);
		Assert.Empty(s.Server.Data.orders);
	}

	[Fact]
	public void RefusedOrderFailsPaymentAndStaysUnreported()
	{
		using FrontSession s = new("card:1001\n\n2\n1\n1\n");
		s.Run(FrontSession.Lines);
		s.Run("button Winners");
		// The balance is lowered after linking, so the refusal happens only at payment.
		s.Server.Data.cards[0].balance = 100;

		s.Run("pay");

		Assert.Contains("[Ошибка] Недостаточно баллов: 100", s.Output.ToString());
		Assert.Equal(Resto.Front.Api.Data.Orders.OrderStatus.New, s.Order.Status);
		Assert.False(WinnersPlugin.Storage.GetData(s.Order.Id).processed);
		Assert.Empty(s.Server.Data.orders);

		// The next attempt is reported with a zero withdrawal and leaves the balance at 100.
		s.Run("pay");
		Assert.Equal(0m, (decimal)Assert.Single(s.Server.Data.orders)["withdrawal_amount"]);
		Assert.Equal(100m, s.Balance("1001"));
	}

	[Fact]
	public void PayWithoutLinkedCardFails()
	{
		using FrontSession s = new("");
		s.Run(FrontSession.Lines);
		PaymentItem item = new(s.Front.PaymentSystems.Handlers[0], 100);

		var ex = Assert.Throws<PaymentActionFailedException>(() => item.Processor.Pay(100, s.Order, item, item.Id, null, s.Order.Cashier, s.Front, null, null, null));

		Assert.Equal("Клиент не привязан", ex.Message);
	}

	[Fact]
	public void WrongTokenShowsServiceBody()
	{
		using FrontSession s = new("card:1001\n");
		// The token is set before setup, so the service rejects it and its raw body is shown.
		Settings.Default["token"] = "wrong";
		s.Run(FrontSession.Lines);

		s.Run("button Winners");

		Assert.Contains("[Ошибка] {\"status\":\"error\",\"code\":401,\"message\":\"Неверный токен\"}", s.Output.ToString());
		Assert.Null(WinnersPlugin.Storage.GetData(s.Order.Id));
	}

	[Fact]
	public void LinkSurvivesRestartAndNewestRecordWins()
	{
		// A fresh folder shares the storage between these two sessions and no others.
		string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Guid orderId;
		using (FrontSession s = new("card:1001\n", folder))
		{
			s.Run(FrontSession.Lines);
			s.Run("button Winners");
			orderId = s.Order.Id;
			// A second record for the same order: after the restart lookup returns the newer one,
			// but both are kept.
			WinnersPlugin.Storage.AddData(new WinnersData { orderId = orderId, barcode = "1002" });
		}

		using FrontSession restarted = new("", folder);

		Assert.Equal("1002", WinnersPlugin.Storage.GetData(orderId).barcode);
		Assert.Equal(2, WinnersPlugin.Storage.GetAllData().Count);
	}
}
