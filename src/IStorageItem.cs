/*
 * Marks a stored per-order record with the order Guid that keys it.
 */
using System;

namespace Resto.Front.Api.WinnersPlugin;

public interface IStorageItem
{
	Guid orderId { get; set; }
}
