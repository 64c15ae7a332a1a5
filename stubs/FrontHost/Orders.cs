// Stand-in for the POS front program: the order, its lines, discounts and payments as the front keeps
// them in memory, seen by the plugin through the API's interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;

namespace FrontHost;

public class Order(int number, User cashier, Table table) : IOrder
{
	public Guid Id { get; } = Guid.NewGuid();

	public int Number { get; } = number;

	public IReadOnlyList<ITable> Tables { get; } = [table];

	public DateTime OpenTime { get; } = DateTime.Now;

	public IUser Cashier { get; } = cashier;

	/// <summary>
	/// The waiter is always the cashier in this stub, while the front keeps an order's waiter as a
	/// user of its own.
	/// </summary>
	public IUser Waiter => Cashier;

	public List<OrderItem> Lines { get; } = [];

	public IReadOnlyList<IOrderRootItem> Items => Lines;

	public List<AppliedDiscount> Discounts { get; } = [];

	public IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts => Discounts;

	public List<PaymentItem> Payments { get; } = [];

	public OrderStatus Status { get; set; }

	public decimal FullSum => Lines.Where(a => !a.Deleted).Sum(a => a.ResultSum + a.Modifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum));

	public decimal ResultSum => FullSum - Discounts.Sum(a => a.DiscountSum);

	public decimal Due => ResultSum - Payments.Sum(a => a.Sum);
}

/// <summary>
/// A product line, or a modifier of one.
/// </summary>
public class OrderItem(Product product, decimal price, decimal amount) : IOrderProductItem, IOrderModifierItem
{
	public bool Deleted { get; set; }

	public IProduct Product { get; } = product;

	public decimal Price { get; } = price;

	public decimal Amount { get; } = amount;

	public decimal ResultSum => Price * Amount;

	public List<OrderItem> Modifiers { get; } = [];

	public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;

	public override string ToString() => $"{Product.Name} {Price} x {Amount} = {ResultSum}" + (Deleted ? " (удалена)" : "");
}

public class Product(string name, string number) : IProduct
{
	public Guid Id { get; } = Guid.NewGuid();

	public string Name { get; } = name;

	public string Number { get; } = number;
}

public class DiscountType(string name) : IDiscountType
{
	public Guid Id { get; } = Guid.NewGuid();

	public string Name { get; } = name;
}

public class AppliedDiscount(IDiscountType discountType, decimal discountSum) : IAppliedDiscountItem, IDiscount
{
	public IDiscount Discount => this;

	public IDiscountType DiscountType { get; } = discountType;

	public decimal DiscountSum { get; } = discountSum;
}

/// <summary>
/// A payment of the order; Processor is null for cash.
/// </summary>
public class PaymentItem(IPaymentProcessor? processor, decimal sum) : IPaymentItem
{
	public Guid Id { get; } = Guid.NewGuid();

	public IPaymentProcessor? Processor { get; } = processor;

	public string Name => Processor?.PaymentSystemName ?? "Наличные";

	public decimal Sum { get; set; } = sum;
}

public class User(string name) : IUser, ICredentials
{
	public string Name { get; } = name;
}

public class Table(int number) : ITable
{
	public int Number { get; } = number;
}

public class Screen(string name) : IScreen
{
	public override string ToString() => name;
}

public class OrderEditScreen() : Screen("Редактирование заказа"), IOrderEditScreen
{
}
