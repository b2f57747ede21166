/*
 * Describes one cheque line with amount, discount, quantity, groups and tags; when serialized with
 * Newtonsoft.Json, the id is left out by the JsonIgnore attribute and every other property is
 * written under its own name.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.RalvoRio
{
    public class ChequeItem
    {
        [JsonIgnore]
        public System.Guid id { get; set; }
        public decimal discount { get; set; }
        public decimal amount { get; set; }
        public string product { get; set; }
        public int position { get; set; }
        public decimal quantity { get; set; }
        public System.Collections.Generic.List<string> groups { get; set; }
        public string[] tags { get; set; }
        public string external_item_id { get; set; }
        public bool isService { get; set; }
        public System.TimeSpan time { get; set; }
        public decimal net_cost { get; set; }
    }
}
