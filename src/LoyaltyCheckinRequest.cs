using Newtonsoft.Json;

namespace Resto.Front.Api.RalvoRio
{
    /// <summary>
    /// Lower-case property names match the JSON field names used in the exchange.
    /// </summary>
    public class LoyaltyCheckinRequest
    {
        public string type { get; set; }
        public string identifier { get; set; }
        public System.Guid orderId { get; set; }
        public decimal sum { get; set; }
        public string sms_code { get; set; }
        public string number { get; set; }
        public string promocode { get; set; }
        public string sale_channel { get; set; }
    }
}
