/*
 * Contract for stored items that are keyed by an order's Guid.
 */
using System;

namespace Resto.Front.Api.RalvoRio
{
    public interface IStorageItem
    {
        Guid orderId { get; set; }
    }
}
