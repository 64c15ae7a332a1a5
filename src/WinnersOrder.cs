/*
 * Order snapshot sent with the loyalty requests, built from a front order by GetWinnersOrder.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.WinnersPlugin;

public class WinnersOrder
{
	public Guid id { get; set; }

	public int number { get; set; }

	public int? table { get; set; }

	public DateTime date { get; set; }

	public string? cashier { get; set; }

	public string? waiter { get; set; }

	public decimal result_sum { get; set; }

	public decimal full_sum { get; set; }

	/// <summary>
	/// Holds only non-deleted product lines; other kinds of root item are dropped.
	/// </summary>
	public List<WinnersOrderItem> items { get; set; }
}
