/*
 * Records the state that ListStorage keeps for each order: buyer info, write-off and purchase
 * responses, discount and write amounts, a retry count and status flags. ListStorage finds and
 * syncs the entry by orderId.
 */
namespace Resto.Front.Api.RalvoRio
{
    public class StorageItem : IStorageItem
    {
        public System.Guid orderId { get; set; }
        public BuyerInfoResponse response { get; set; }
        public WriteOffRequestResponse write_off { get; set; }
        public decimal discount { get; set; }
        /// <summary>
        /// Nullable, so an unset state can be told apart from false.
        /// </summary>
        public bool? processed { get; set; }
        public int tries { get; set; }
        public PurchaseResponse purchase { get; set; }
        public decimal write { get; set; }
        public System.Guid client { get; set; }
        public string legal_name { get; set; }
        public decimal sum { get; set; }
        public string identifier { get; set; }
        public int revision { get; set; }
        public string sale_channel { get; set; }
        public string promocode { get; set; }
        public bool fixed_write_off_value { get; set; }
        public bool canceled { get; set; }
    }
}
