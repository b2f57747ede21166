/*
 * Property bag implementing IStorageItem that groups, per order id, stored responses (buyer info,
 * write-off, purchase), amounts and status flags.
 */
using System;
using Newtonsoft.Json;

namespace Resto.Front.Api.RalvoRio.Models
{
    public class StorageItem : IStorageItem
    {
        public Guid orderId { get; set; }

        public BuyerInfoResponse response { get; set; }

        public WriteOffRequestResponse write_off { get; set; }

        public decimal discount { get; set; }

        /// <summary>
        /// processed is nullable, so besides true and false it has a third, unset state.
        /// </summary>
        public bool? processed { get; set; }

        /// <summary>
        /// tries is a plain counter; no bound is enforced here.
        /// </summary>
        public int tries { get; set; }

        public PurchaseResponse purchase { get; set; }

        public decimal write { get; set; }

        public bool sms_verified { get; set; }

        public Guid client { get; set; }

        public string legal_name { get; set; }

        public decimal sum { get; set; }
        
        public string identifier { get; set; }

        public int revision { get; set; }

        public string sale_channel { get; set; }

        public string promocode { get; set; }

        public bool fixed_write_off_value { get; set; }

        public bool canceled { get; set; }

        public bool paid { get; set; }
    }
}
