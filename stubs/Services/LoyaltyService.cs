// Stand-in for the remote loyalty service that the plug-in's Api calls. A small working server on
// loopback: it keeps buyers, balances, purchases and SMS codes, and computes every answer from the
// request and from the rules it is seeded with (accrual, write-off and discount percentages,
// promo codes, which buyers need SMS confirmation). SMS codes are printed instead of sent.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class Buyer
    {
        public string phone { get; set; }
        public string card_number { get; set; }
        public string name { get; set; }
        public string surname { get; set; }
        public string email { get; set; }
        public string birth_date { get; set; }
        public string gender { get; set; }
        public string group_id { get; set; }
        public decimal balance { get; set; }
        public string promocode { get; set; }
        public bool write_off_confirmation_required { get; set; }
        public bool registration_confirmation_required { get; set; }
    }

    public class Group
    {
        public string id { get; set; }
        public string name { get; set; }
        public decimal discount_percent { get; set; }
    }

    public class Seed
    {
        public decimal accrual_percent { get; set; } = 5;
        public decimal write_off_percent { get; set; } = 50;
        public List<Group> groups { get; set; } = new List<Group>();
        public Dictionary<string, decimal> promocodes { get; set; } = new Dictionary<string, decimal>();
        public List<Buyer> buyers { get; set; } = new List<Buyer>();
    }

    public class Purchase
    {
        public string id;
        public Buyer buyer;
        public decimal write_off, accrual;
        public bool cancelled;
    }

    public class LoyaltyService : JsonServer
    {
        private readonly Random random = new Random();

        public LoyaltyService(int port, Seed seed) : base(port, "/api/") { Seed = seed; }

        public Seed Seed { get; }
        public Dictionary<string, Purchase> Purchases { get; } = new Dictionary<string, Purchase>();
        /// <summary>The last SMS code sent to each phone, until it is verified.</summary>
        public Dictionary<string, string> Codes { get; } = new Dictionary<string, string>();

        private static (int, object) Fail(int status, string error) => (status, new { success = false, error_description = error });
        private static string Digits(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());

        public Buyer Find(string identifier) => string.IsNullOrEmpty(identifier) ? null :
            Seed.buyers.FirstOrDefault(b => b.card_number == identifier || Digits(b.phone) != "" && Digits(b.phone) == Digits(identifier));

        private Buyer FindFor(JObject r) => Find((string)r["phone"]) ?? Find((string)r["card_number"]);

        protected override (int status, object body) Handle(string method, JObject r)
        {
            switch (method)
            {
                case "buyer-info": return Info(Find((string)r["identifier"]));
                case "write-off-request": return WriteOff(r);
                case "purchase": return Register(r);
                case "purchase-cancel": return Cancel((string)r["external_purchase_id"]);
                case "send-confirmation-code":
                    var code = random.Next(1000, 10000).ToString();
                    Codes[Digits((string)r["phone"])] = code;
                    Console.WriteLine($"SMS to {r["phone"]}: {code}");
                    return (200, new { success = true });
                case "verify-confirmation-code":
                    var phone = Digits((string)r["phone"]);
                    if (!Codes.TryGetValue(phone, out var sent) || sent != (string)r["code"]) return Fail(400, "wrong code");
                    Codes.Remove(phone);
                    return (200, new { success = true });
                case "buyer-register":
                    if (string.IsNullOrEmpty((string)r["phone"]) || Find((string)r["phone"]) != null) return Fail(409, "buyer exists or has no phone");
                    var buyer = new Buyer();
                    Seed.buyers.Add(Edit(buyer, r));
                    return (200, new { success = true });
                case "buyer-edit":
                    var edited = Find((string)r["phone"]);
                    if (edited == null) return Fail(404, "buyer not found");
                    Edit(edited, r);
                    return (200, new { success = true });
                case "buyer-groups":
                    return (200, new { success = true, list = Seed.groups.Select(g => new { g.id, Name = g.name }) });
                case "promocode":
                    var owner = Find((string)r["phone"]);
                    if (owner == null || !Seed.promocodes.ContainsKey((string)r["promocode"] ?? "")) return Fail(404, "unknown buyer or promo code");
                    owner.promocode = (string)r["promocode"];
                    return (200, new { success = true });
                default: return Fail(404, "unknown method " + method);
            }
        }

        private static Buyer Edit(Buyer buyer, JObject r)
        {
            foreach (var field in new[] { "phone", "card_number", "name", "email", "gender", "birth_date", "group_id" })
            {
                var value = (string)r[field];
                if (!string.IsNullOrEmpty(value)) typeof(Buyer).GetProperty(field).SetValue(buyer, value);
            }
            return buyer;
        }

        private (int, object) Info(Buyer b)
        {
            if (b == null) return Fail(404, "buyer not found");
            return (200, new
            {
                success = true, b.name, b.surname, b.phone, b.card_number, b.email, b.birth_date, b.gender, b.promocode,
                group_name = Seed.groups.FirstOrDefault(g => g.id == b.group_id)?.name,
                b.balance, b.write_off_confirmation_required, b.registration_confirmation_required,
                is_allowed_change_card = true, is_agreed_receive_electronic_receipt = !string.IsNullOrEmpty(b.email)
            });
        }

        private decimal DiscountPercent(Buyer b, string promocode) =>
            (Seed.groups.FirstOrDefault(g => g.id == b?.group_id)?.discount_percent ?? 0) +
            (Seed.promocodes.TryGetValue(promocode ?? b?.promocode ?? "", out var p) ? p : 0);

        private (int, object) WriteOff(JObject r)
        {
            var buyer = FindFor(r);
            if (buyer == null && (r["phone"]?.Type == JTokenType.String || r["card_number"]?.Type == JTokenType.String)) return Fail(404, "buyer not found");
            var items = (r["items"] as JArray ?? new JArray()).Select(i => (id: (string)i["external_item_id"], amount: (decimal)i["amount"], net: (decimal)i["amount"] - (decimal)i["discount"])).ToList();
            var rate = DiscountPercent(buyer, (string)r["promocode"]) / 100;
            var shares = items.Select(i => i.net * (1 - rate) * Seed.write_off_percent / 100).ToList();
            var available = Math.Round(Math.Min(buyer?.balance ?? 0, shares.Sum()), 2);
            var scale = shares.Sum() == 0 ? 0 : available / shares.Sum();
            var discount = Math.Round(items.Sum(i => i.net) * rate, 2);
            return (200, new
            {
                success = true,
                balance = buyer?.balance,
                write_off_available = available,
                total_discount_drabetor = discount,
                card_payment_available = items.Sum(i => i.net) - discount - available,
                print_on_precheck = buyer == null ? null : $"{buyer.name}\nБаланс: {buyer.balance}\nМожно списать: {available}",
                items = items.Select((i, n) => new { external_item_id = i.id, i.amount, write_off_available = Math.Round(shares[n] * scale, 2) })
            });
        }

        private (int, object) Register(JObject r)
        {
            var id = (string)r["external_purchase_id"];
            if (string.IsNullOrEmpty(id) || Purchases.ContainsKey(id)) return Fail(409, "purchase already registered");
            var buyer = Find((string)r["phone"]);
            var write_off = (decimal)r["write_off_bonus"];
            if (write_off > (buyer?.balance ?? 0)) return Fail(400, "not enough bonuses");
            var net = (r["items"] as JArray ?? new JArray()).Sum(i => (decimal)i["amount"] - (decimal)i["discount"]);
            var accrual = buyer == null ? 0 : Math.Round((net - write_off) * Seed.accrual_percent / 100, 2);
            Purchases[id] = new Purchase { id = id, buyer = buyer, write_off = write_off, accrual = accrual };
            if (buyer != null) buyer.balance += accrual - write_off;
            return (200, new
            {
                success = true, total_write_off_bonus = write_off, total_write_on_bonus = accrual, balance = buyer?.balance,
                print_on_check = buyer == null ? null : $"Списано: {write_off}\nНачислено: {accrual}\nБаланс: {buyer.balance}" + (buyer.card_number == null ? "" : $"\n<QRCODE {buyer.card_number}>Карта {buyer.card_number}")
            });
        }

        private (int, object) Cancel(string id)
        {
            if (id == null || !Purchases.TryGetValue(id, out var purchase) || purchase.cancelled) return Fail(404, "no purchase to cancel");
            purchase.cancelled = true;
            if (purchase.buyer != null) purchase.buyer.balance += purchase.write_off - purchase.accrual;
            return (200, new { success = true });
        }
    }
}
