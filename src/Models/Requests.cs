/*
 * Plain data classes for the calls to the loyalty service: buyer details, a write-off request with
 * per-item limits in its answer, a purchase with its items and bonus use, a purchase cancellation,
 * buyer registration and editing, and buyer groups. Answer classes derive from BaseResponse, so a
 * caller can check success and error_description the same way for every call before it reads the
 * other fields. None of the classes holds logic or checks values, so a field that is never set
 * keeps the default of its type. CheckinResponse stands apart: it does not derive from
 * BaseResponse and reports failure through error instead.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Resto.Front.Api.RalvoRio
{
    /// <summary>
    /// Requests and answers of the loyalty service, as JSON with the field names written here.
    /// Every answer carries success and, when it failed, error_description.
    /// </summary>
    public class BaseResponse
    {
        public bool success { get; set; }
        public string error_description { get; set; }
    }

    /// <summary>
    /// The nullable fields balance, write_off_confirmation_required and is_allowed_change_card stay
    /// null when nothing sets them, which keeps "not given" apart from 0 or false. The plain bools
    /// registration_confirmation_required and is_agreed_receive_electronic_receipt read false in
    /// that case.
    /// </summary>
    public class BuyerInfoResponse : BaseResponse
    {
        public string name { get; set; }
        public string surname { get; set; }
        public string phone { get; set; }
        public string card_number { get; set; }
        public string email { get; set; }
        public string birth_date { get; set; }
        public string gender { get; set; }
        public string group_name { get; set; }
        public decimal? balance { get; set; }
        public string bonus_next_activation_text { get; set; }
        public string promocode { get; set; }
        public bool? write_off_confirmation_required { get; set; }
        public bool registration_confirmation_required { get; set; }
        public bool? is_allowed_change_card { get; set; }
        public bool is_agreed_receive_electronic_receipt { get; set; }
    }

    /// <summary>
    /// The items sent here are ChequeItem values, while the answer lists its items as
    /// WriteOffRequestItem, so the two sides use different item types.
    /// </summary>
    public class WriteOffRequestRequest
    {
        public string phone { get; set; }
        public string card_number { get; set; }
        public string external_purchase_id { get; set; }
        public string legal_name { get; set; }
        public string sale_channel { get; set; }
        public string promocode { get; set; }
        public ChequeItem[] items { get; set; }
    }

    public class WriteOffRequestItem
    {
        public string external_item_id { get; set; }
        public decimal amount { get; set; }
        public decimal write_off_available { get; set; }
    }

    public class WriteOffRequestResponse : BaseResponse
    {
        public decimal? balance { get; set; }
        public decimal write_off_available { get; set; }
        public decimal card_payment_available { get; set; }
        public decimal total_discount_drabetor { get; set; }
        public string print_on_precheck { get; set; }
        /// <summary>
        /// Starts as an empty list, so an answer built without items gives an empty list rather
        /// than null unless something assigns null.
        /// </summary>
        public List<WriteOffRequestItem> items { get; set; } = new List<WriteOffRequestItem>();
    }

    public class PurchaseRequestItem
    {
        public string external_item_id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public decimal amount { get; set; }
        public decimal cost { get; set; }
        public decimal quantity { get; set; }
        public decimal discount { get; set; }
        public List<string> groups { get; set; }
        public List<string> tags { get; set; }
    }

    public class PurchaseRequest
    {
        public string external_purchase_id { get; set; }
        public string phone { get; set; }
        public string cashier_name { get; set; }
        /// <summary>
        /// Left null unless it is set, unlike items below, which starts as an empty collection
        /// ready for Add.
        /// </summary>
        public Collection<string> waiters_names { get; set; }
        /// <summary>
        /// Null when the number of guests is not given.
        /// </summary>
        public int? persons { get; set; }
        public string table { get; set; }
        public string sale_channel { get; set; }
        public string promocode { get; set; }
        public decimal write_off_bonus { get; set; }
        public decimal payment { get; set; }
        public decimal card_payment_amount { get; set; }
        public Collection<PurchaseRequestItem> items { get; set; } = new Collection<PurchaseRequestItem>();
    }

    public class PurchaseResponse : BaseResponse
    {
        public decimal total_write_off_bonus { get; set; }
        public decimal total_write_on_bonus { get; set; }
        public decimal? balance { get; set; }
        public string print_on_check { get; set; }
    }

    public class CancelPurchaseRequest
    {
        public string external_purchase_id { get; set; }
    }

    public class BuyerRegisterRequest
    {
        public string phone { get; set; }
        public string card_number { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public string gender { get; set; }
        public string birth_date { get; set; }
        public string group_id { get; set; }
    }

    /// <summary>
    /// Adds no fields, so an edit carries exactly the fields of a registration.
    /// </summary>
    public class BuyerEditRequest : BuyerRegisterRequest
    {
    }

    public class CollectionItem
    {
        public string id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Starts empty, so a failed or empty answer still gives a list to loop over.
    /// </summary>
    public class BuyerGroupsResponse : BaseResponse
    {
        public List<CollectionItem> list { get; set; } = new List<CollectionItem>();
    }

    /// <summary>Answer of the LoyaltyExchange operations to the calling plug-in.</summary>
    public class CheckinResponse
    {
        /// <summary>
        /// Set on failure, which is the opposite sense of BaseResponse.success.
        /// </summary>
        public bool error { get; set; }
        public string error_message { get; set; }
        /// <summary>
        /// Typed object, so any value fits here and the reader has to know its actual type before
        /// using it.
        /// </summary>
        public object client { get; set; }
        public object balance { get; set; }
        public decimal discount { get; set; }
    }
}
