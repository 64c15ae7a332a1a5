/*
 * One product line of a WinnersOrder, with its price, amount, sum and non-deleted modifiers.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.WinnersPlugin;

public class WinnersOrderItem
{
	public Guid id { get; set; }

	public string? name { get; set; }

	public string? number { get; set; }

	public decimal? price { get; set; }

	public decimal? quantity { get; set; }

	public decimal? result_sum { get; set; }

	/// <summary>
	/// Filled with a deferred LINQ query, which runs only when it is enumerated or serialized.
	/// </summary>
	public IEnumerable<WinnersModifierItem>? modifiers { get; set; }
}
