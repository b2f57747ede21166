/*
 * Carries a value and a waiter PIN as a plain settable pair.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.RalvoRio
{
    public class CheckinRequest
    {
        public string Value { get; set; }
        public string WaiterPin { get; set; }
    }
}
