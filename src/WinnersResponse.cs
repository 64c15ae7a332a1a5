/*
 * Shapes of the loyalty service's JSON replies, plus WinnersData, the per-order state that
 * WinnersPlugin keeps in Storage across button clicks, payment and cheque printing.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.WinnersPlugin;

public class Response
{
	public string status { get; set; }

	public int code { get; set; }

	public string? message { get; set; }

	public string? description { get; set; }
}
public class CustomerResponse : Response
{
	/// <summary>
	/// Bonus balance shown to the cashier when the card is found.
	/// </summary>
	public decimal data { get; set; }
}
public class WinnersData : IStorageItem
{
	public System.Guid orderId { get; set; }

	public CustomerResponse customer { get; set; }

	public string barcode { get; set; }

	/// <summary>
	/// Promotion the cashier chose; it is matched again by promotion_id before payment.
	/// </summary>
	public Available? action { get; set; }

	/// <summary>
	/// The order's ResultSum when the promotion was last applied.
	/// </summary>
	public decimal sum { get; set; }

	public decimal withdraw_amount { get; set; }

	/// <summary>
	/// Set once the order has been sent at cheque printing, so it is sent only once.
	/// </summary>
	public bool processed { get; set; }
}

public class AvailabilityError
{
	public int code { get; set; }

	public string error { get; set; }
}

public class Available
{
	public string name { get; set; }

	public string description { get; set; }

	public string? promocode { get; set; }

	public int use_bonuses { get; set; }

	public string? user_id { get; set; }

	/// <summary>
	/// Cart as priced by the service; its result_sum minus full_sum becomes the discount.
	/// </summary>
	public WinnersOrder cart { get; set; }

	public string promotion_id { get; set; }
}

public class Data
{
	public List<NotAvailable> not_available { get; set; }

	public List<Available> available { get; set; }
}

public class NotAvailable
{
	public string name { get; set; }

	public string description { get; set; }

	/// <summary>
	/// Only the first error is shown to the cashier.
	/// </summary>
	public List<AvailabilityError> availability_errors { get; set; }
}

public class ActionResponse
{
	public string status { get; set; }

	public Data data { get; set; }

	public string? message { get; set; }

	public int code { get; set; }
}
