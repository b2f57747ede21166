using System;
using Resto.Front.Api.RalvoRio.Extensions;
using Resto.Front.Api.RalvoRio.Helpers;
using Newtonsoft.Json;

namespace Resto.Front.Api.RalvoRio
{
    public enum Actions
    {
        Cancel,
        WriteOff,
        Accrue,
        Clear,
        Save,
        Change
    }

    /// <summary>
    /// Only the order id is required of a stored item.
    /// </summary>
    public interface IStorageItem
    {
        Guid orderId { get; set; }
    }
}
