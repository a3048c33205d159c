/*
 * Plain data carriers for online ordering, with no logic of their own: values reach them through
 * property setters and leave through getters. MdlWosOnline holds one branch and customer's request
 * and nests the order, product line, gateway and message-reply shapes beside it. Several types
 * derive from result, so they also carry whatever that base class holds. Every list property
 * starts out null, and every string property starts out null, until something assigns it.
 */
using System.Collections.Generic;

namespace StoryboardAPI.Models.MdlWosOnline
{
    /// <summary>
    /// Online-ordering request model; the nested classes are reached as MdlWosOnline.X by files
    /// that import this namespace.
    /// </summary>
    public class MdlWosOnline : StoryboardAPI.Models.result
    {
        public string branch_gid { get; set; }
        public string c_code { get; set; }
        public string customer_phone { get; set; }
        public string product_gid { get; set; }
        public string Onboard_stauts { get; set; }
        /// <summary>
        /// None of these four lists is created by the class, so code reading them must handle null
        /// as well as empty.
        /// </summary>
        public List<mdlposterlist> mdlposterlist { get; set; }
        public List<order_list> order_list { get; set; }
        public List<ordertype_list> ordertype_list { get; set; }
        public List<producttmp_list> producttmp_list { get; set; }

        /// <summary>
        /// An online order with its delivery address and product lines.
        /// </summary>
        public class mdlonlineorders : StoryboardAPI.Models.result
        {
            public string address { get; set; }
            public string address_line1 { get; set; }
            public string address_line2 { get; set; }
            public string branch_gid { get; set; }
            public string c_code { get; set; }
            public string city { get; set; }
            public string state { get; set; }
            public string contactperson_name { get; set; }
            public string customer_phone { get; set; }
            public string delivery_cost { get; set; }
            public string delivery_partner { get; set; }
            public string order_gid { get; set; }
            public string order_instructions { get; set; }
            public string order_type { get; set; }
            public string pin_code { get; set; }
            public string pincode_base { get; set; }
            /// <summary>
            /// Each order line names a branch2product_gid. The list stays null when the order is
            /// built without lines.
            /// </summary>
            public List<mdlonlineorders_product> product_list { get; set; }
        }

        public class mdlonlineorders_product
        {
            public string branch2product_gid { get; set; }
            public string p_amount { get; set; }
            /// <summary>
            /// p_qty is the only number here; p_amount and currencyCode are text, so any total has
            /// to parse p_amount first. An unset p_qty is 0.
            /// </summary>
            public int p_qty { get; set; }
            public string currencyCode { get; set; }
        }

        /// <summary>
        /// Same four properties as Inmbpaymentgatewayconfiguration in the other model namespace,
        /// but a separate type, so a value of one has to be copied field by field into the other.
        /// </summary>
        public class onlineorderpaymentgateway
        {
            public string payment_gateway { get; set; }
            public string razorpay_accname { get; set; }
            public string razorpay_accpwd { get; set; }
            public string stripe_key { get; set; }
        }

        /// <summary>
        /// Reply to a sent message; receiver.contacts[0].id is the contact it went to.
        /// </summary>
        public class Results
        {
            public string id { get; set; }
            public string status { get; set; }
            public string direction { get; set; }
            /// <summary>
            /// The JSON reply's receiver object binds here. Its shape is defined by the Receiver
            /// type.
            /// </summary>
            public Receiver receiver { get; set; }
        }
    }

    /// <summary>
    /// Carries three of the fields Inmbwhatsappconfiguration has (access_token, channel_id,
    /// workspace_id), as its own type.
    /// </summary>
    public class OOwhatsappconfiguration
    {
        public string access_token { get; set; }
        public string channel_id { get; set; }
        public string workspace_id { get; set; }
    }

    public class TokenResponse
    {
        /// <summary>
        /// A bool left unset reads false, so a missing status looks the same as a failed one.
        /// </summary>
        public bool status { get; set; }
    }

    /// <summary>
    /// One Google Places result.
    /// </summary>
    public class Result1
    {
        public string formatted_address { get; set; }
        public Geometry geometry { get; set; }
    }

    /// <summary>
    /// Has no members. An instance carries no data.
    /// </summary>
    public class MdlClient
    {
    }

    /// <summary>
    /// Joins a product's display fields (name, image, description) to the quantity, amount and
    /// currency fields of an order line. The product is named by kot_product_gid and product_gid
    /// rather than branch2product_gid.
    /// </summary>
    public class reorderproduct_list
    {
        public string kot_product_gid { get; set; }
        public string kot_product_price { get; set; }
        public int p_qty { get; set; }
        public string p_amount { get; set; }
        public string currencyCode { get; set; }
        public string product_gid { get; set; }
        public string product_name { get; set; }
        public string product_image { get; set; }
        public string product_desc { get; set; }
    }

    public class MdlOnlineOrderDispatchMode : result
    {
        public string c_code { get; set; }
        public string currency_code { get; set; }
        public string discount_amount { get; set; }
        public string estimate_total { get; set; }
        public string kot_total_price { get; set; }
        public string order_gid { get; set; }
        /// <summary>
        /// Holds a link as text; null until something sets it.
        /// </summary>
        public string payment_link { get; set; }
    }

    public class mdlbankdtl_list : result
    {
        public string account_no { get; set; }
        public string bank_branch { get; set; }
        public string bank_name { get; set; }
        public string branch_address { get; set; }
        public string branch_gid { get; set; }
        public string branch_name { get; set; }
        public string c_code { get; set; }
        public string email { get; set; }
        public string ifsc_code { get; set; }
        public string name { get; set; }
        public string payment_gateway { get; set; }
        public string phone_no { get; set; }
        /// <summary>
        /// A string, not a bool, so any check on it compares text.
        /// </summary>
        public string stripe_account_available { get; set; }
        public string stripe_secret_key { get; set; }
    }

    public class managerupdate_list : result
    {
        public string branch_gid { get; set; }
        public string c_code { get; set; }
        public string manager_mail { get; set; }
        public string manager_number { get; set; }
    }

    public class ordertype_list
    {
        /// <summary>
        /// Wraps one string so that order types can travel as a list of objects in
        /// MdlWosOnline.ordertype_list.
        /// </summary>
        public string order_type { get; set; }
    }
}
