/*
 * One non-deleted modifier of an order item, as GetWinnersOrder copies it for the loyalty
 * requests.
 */
using System;

namespace Resto.Front.Api.WinnersPlugin;

public class WinnersModifierItem
{
	public Guid id { get; set; }

	public string? name { get; set; }

	public string? number { get; set; }

	public decimal? price { get; set; }

	public decimal? quantity { get; set; }

	public decimal? result_sum { get; set; }
}
