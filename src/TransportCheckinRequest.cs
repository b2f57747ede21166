namespace Resto.Front.Api.RalvoRio
{
    /// <summary>
    /// redeemPoints defaults to 0 when absent from the JSON.
    /// </summary>
    public class TransportCheckinRequest
    {
        public string phone { get; set; }
        public string card { get; set; }
        public decimal redeemPoints { get; set; }
        public string promocode { get; set; }
        public string sale_channel { get; set; }
    }
}
