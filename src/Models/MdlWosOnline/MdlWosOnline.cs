/*
 * Declares plain data classes with public get/set auto-properties and no behaviour, covering
 * onboarding forms, order dispatch, payments, agreements, products, tracking, posters, client
 * summaries and a nested place-search result. Several classes derive from result and so also carry
 * whatever members that base declares. Types connect only by holding one another: Mdlonboardform
 * holds an onboardform, which holds an onboardformjsonresponse; Geometry holds a Location and a
 * Viewport. No property has an initializer, so every reference property, lists included, starts
 * null, each bool starts false and each number starts zero.
 */
using System.Collections.Generic;

namespace StoryboardAPI.Models.MdlWosOnline
{
    /// <summary>
    /// Flat onboarding record whose own fields repeat most of those in formResponse.jsonResponse
    /// under the same names; the two sets are separate properties, so a value written on one side
    /// does not appear on the other unless it is copied.
    /// </summary>
    public class Mdlonboardform
    {
        public Message message { get; set; }
        /// <summary>
        /// Two levels deep: read it as formResponse.jsonResponse.bussiness_name, and check both
        /// levels for null first, since neither is created automatically.
        /// </summary>
        public onboardform formResponse { get; set; }
        public string remarks { get; set; }
        public string partner_refcode { get; set; }
        public string bussiness_name { get; set; }
        public string bussiness_nameprefix { get; set; }
        public string bussiness_ownername { get; set; }
        public string bussiness_mobilenumber { get; set; }
        public string bussiness_website { get; set; }
        public string bussiness_email { get; set; }
        public string bussiness_address { get; set; }
        public string bussiness_category { get; set; }
        public string bussiness_type { get; set; }
        public string fb_account { get; set; }
        public string razorpay_account { get; set; }
        public string activation_plan { get; set; }
        public string opt_in { get; set; }
        public string identifierValue { get; set; }
        public string onboard_gid { get; set; }
        public string pdf_url { get; set; }
        public string branch_gid { get; set; }
        public string api_message { get; set; }
        public string project_id { get; set; }
        public string version_id { get; set; }
        public string template_status { get; set; }
        public string payment_link { get; set; }
        public string branch_logo { get; set; }
        public string authorized_sign { get; set; }
        public string branch_logo_path { get; set; }
        public string authorized_sign_path { get; set; }
        public string c_code { get; set; }
        public string redirect_URL { get; set; }
        public string bussiness_delivery { get; set; }
        public string customer_number { get; set; }
        /// <summary>
        /// A bool, so an unset record reads as false, the same as an explicit false.
        /// </summary>
        public bool status { get; set; }
        public string url { get; set; }
        public string partner_id { get; set; }
        public string address_line1 { get; set; }
        public string address_line2 { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string pin_code { get; set; }
        public string token_main { get; set; }
        public string text { get; set; }
        public string shop_no { get; set; }
        public string country { get; set; }
        public string admin { get; set; }
        public string kot { get; set; }
    }
    /// <summary>
    /// Exists only to wrap jsonResponse one level down; it adds no fields of its own.
    /// </summary>
    public class onboardform
    {
        public onboardformjsonresponse jsonResponse { get; set; }
    }
    /// <summary>
    /// Shares many names with Mdlonboardform but not all: name, email_id, phone_number and
    /// referral_code appear only here, while fields such as pdf_url, branch_gid and c_code exist
    /// only on the outer record.
    /// </summary>
    public class onboardformjsonresponse
    {
        public string remarks { get; set; }
        public string partner_refcode { get; set; }
        public string bussiness_name { get; set; }
        public string bussiness_ownername { get; set; }
        public string bussiness_mobilenumber { get; set; }
        public string bussiness_nameprefix { get; set; }
        public string bussiness_website { get; set; }
        public string bussiness_email { get; set; }
        public string bussiness_address { get; set; }
        public string bussiness_category { get; set; }
        public string bussiness_type { get; set; }
        public string fb_account { get; set; }
        public string razorpay_account { get; set; }
        public string activation_plan { get; set; }
        public string opt_in { get; set; }
        public string name { get; set; }
        public string email_id { get; set; }
        public string phone_number { get; set; }
        public string referral_code { get; set; }
        public string country { get; set; }
        public string bussiness_delivery { get; set; }
        public string partner_id { get; set; }
        public string address_line1 { get; set; }
        public string address_line2 { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string pin_code { get; set; }
    }
    /// <summary>
    /// Every field, discount_amount included, is a string, so numeric use needs parsing, and an
    /// empty or non-numeric value has to be handled at that point.
    /// </summary>
    public class MdlOrderDispatchMode : result
    {
        public string order_gid { get; set; }
        public string dispatch_mode { get; set; }
        public string discount_amount { get; set; }
        public string branch_gid { get; set; }
        public string c_code { get; set; }
        public string payment_mode { get; set; }
       
    }
    /// <summary>
    /// results stays null, not empty, until assigned, so code that loops over it needs a null
    /// check.
    /// </summary>
    public class MdlContactResponse1
    {
        public Result[] results { get; set; }
    }
    public class Servicewindows
    {
        /// <summary>
        /// Typed as object, so it can hold any value; readers have to check the runtime type before
        /// treating it as a date or string.
        /// </summary>
        public object serviceWindowExpireAt { get; set; }
    }

    /// <summary>
    /// Country is capitalised here while other types use country; renaming either one changes the
    /// name seen by anything that maps by property name.
    /// </summary>
    public class MdlClientSummary
    {
        public bool status { get; set; }
        public string message { get; set; }
        public string type { get; set; }
        public string partner_id { get; set; }
        public string partner_number { get; set; }
        public string corporate_number { get; set; }
        public string Country { get; set; }
        public string corporate_id { get; set; }
        /// <summary>
        /// Null until assigned; an assigned but empty list and a missing list are different states.
        /// </summary>
        public List<MdlClient> clientsummary { get; set; }
    }

    /// <summary>
    /// otp and mobile_no are held as strings, which keeps leading zeros that an integer type would
    /// drop.
    /// </summary>
    public class Online_signup : result
    {
        public string mobile_no { get; set; }
        public string otp { get; set; }
        public string Name { get; set; }
        public string email_id { get; set; }
        public string chennal_id { get; set; }

    }

    /// <summary>
    /// Not derived from result, unlike most order-related types here, so it carries only these
    /// twelve string fields.
    /// </summary>
    public class order_list
    {
        public string kot_gid { get; set; }
        public string order_id { get; set; }
        public string c_code { get; set; }
        public string branch_name { get; set; }
        public string contactperson_name { get; set; }
        public string address { get; set; }
        public string order_type { get; set; }
        public string created_date { get; set; }
        public string customer_phone { get; set; }
        /// <summary>
        /// The order total is text, and currency sits beside it, so an amount only has meaning when
        /// read together with its currency.
        /// </summary>
        public string kot_tot_price { get; set; }
        public string payment_mode { get; set; }
        public string currency { get; set; }

    }
    /// <summary>
    /// Both ends of a route are stored as strings, unlike the float coordinates in Location;
    /// converting between the two needs an explicit parse.
    /// </summary>
    public class Tracking_list : result
    {
        public string c_code { get; set; }
        public string order_id { get; set; }
        public string longitude_from { get; set; }
        public string latitude_from { get; set; }
        public string longitude_to { get; set; }
        public string latitude_to { get; set; }
    }

    /// <summary>
    /// product_price and cost_price are strings, so comparing them as text orders "100" before "9";
    /// parse both before arithmetic or sorting.
    /// </summary>
    public class producttmp_list : result
    {
        public string c_code { get; set; }
        public string product_gid { get; set; }
        public string product_name { get; set; }
        public string branch_gid { get; set; }
        public string product_price { get; set; }
        public string cost_price { get; set; }
        public string productgroup_name { get; set; }
        public string product_code { get; set; }
        public string product_image { get; set; }
        public string productuom_gid { get; set; }
        public string productuom_name { get; set; }
    }

    /// <summary>
    /// next_page_token, when present, is the value passed back to fetch the next page of results;
    /// status is a string here, unlike the bool status on the onboarding record.
    /// </summary>
    public class Googlemap
    {
        public object[] html_attributions { get; set; }
        public string next_page_token { get; set; }
        public Result1[] results { get; set; }
        public string status { get; set; }
    }

    /// <summary>
    /// Holds the point location plus a viewport given as two opposite corners.
    /// </summary>
    public class Geometry
    {
        public Location location { get; set; }
        public Viewport viewport { get; set; }
    }

    public class Location
    {
        /// <summary>
        /// A float keeps about seven significant digits, so a latitude such as 12.9715987 is stored
        /// only to roughly 12.97160.
        /// </summary>
        public float lat { get; set; }
        public float lng { get; set; }
    }

    /// <summary>
    /// Northeast and Southwest have the same two fields but are separate types, so they are not
    /// interchangeable even though their shapes match.
    /// </summary>
    public class Viewport
    {
        public Northeast northeast { get; set; }
        public Southwest southwest { get; set; }
    }

    public class Northeast
    {
        public float lat { get; set; }
        public float lng { get; set; }
    }

    public class Southwest
    {
        public float lat { get; set; }
        public float lng { get; set; }
    }

    public class Opening_Hours
    {
        /// <summary>
        /// Defaults to false, so an unset value reads the same as closed.
        /// </summary>
        public bool open_now { get; set; }
    }

    /// <summary>
    /// Two independent strings; neither is derived from the other within this type.
    /// </summary>
    public class Plus_Code
    {
        public string compound_code { get; set; }
        public string global_code { get; set; }
    }

    /// <summary>
    /// paid_amount is a decimal and starts at zero, so an unset payment and a zero payment look the
    /// same.
    /// </summary>
    public class mdlpayments : result
    {
        public string payment_gid { get; set; }
        public string region { get; set; }
        public string bussiness_ownername { get; set; }
        public string bussiness_name { get; set; }
        public string bussiness_mobilenumber { get; set; }
        public string details { get; set; }
        public string raisedby_number { get; set; }
        public string raised_date { get; set; }
        public string payment_gateway { get; set; }
        public decimal paid_amount { get; set; }
        public string payment_link { get; set; }
        public string mobilenumber { get; set; }
        public string c_code { get; set; }
        public string payment_id { get; set; }
        public string redirect_URL { get; set; }
    }
    /// <summary>
    /// Carries a partner's id, name and phone as strings, on top of the members of result.
    /// </summary>
    public class mdlwoscoomonlist : result
    {
        public string partner_phone { get; set; }
        public string partner_name { get; set; }
        public string partner_id { get; set; }
    }
    /// <summary>
    /// country is stored with each poster, so one image entry belongs to exactly one country value.
    /// </summary>
    public class mdlposterlist : result
    {
        public string image { get; set; }
        public string category { get; set; }
        public string title { get; set; }
        public string country { get; set; }
    }
    /// <summary>
    /// Holds only the two keys, c_code and branch_gid, that identify whose agreement is meant.
    /// </summary>
    public class agreement_list : result
    {
        public string c_code { get; set; }
        public string branch_gid { get; set; }
    }
    /// <summary>
    /// cost is an int, so fractional amounts cannot be held, while tax is a string and needs
    /// parsing before it can be used in arithmetic.
    /// </summary>
    public class mdlagreement : result
    {
        public string c_code { get; set; }
        public string region { get; set; }
        public string alais_name { get; set; }
        public string company_name { get; set; }
        public string address { get; set; }
        public string partner_phone { get; set; }
        public string currency { get; set; }
        public int cost { get; set; }
        public string tax { get; set; }
        public string l3support_number { get; set; }
        public string l3support_mail { get; set; }
        public string website { get; set; }
        public string login_url { get; set; }
        public string support_timing { get; set; }
        public string logo { get; set; }
        public string agreement_content { get; set; }
    }
    /// <summary>
    /// The charge, discount and total fields are strings, so any sum over them needs parsing; they
    /// are not checked against each other.
    /// </summary>
    public class mdlreorder : result
    {
        public string c_code { get; set; }
        public string kot_gid { get; set; }
        public string kot_delivery_charges { get; set; }
        public string discount_amount { get; set; }
        public string kot_tot_price { get; set; }
        public string line_items_total { get; set; }
        /// <summary>
        /// Null until assigned; check it before iterating over the reordered lines.
        /// </summary>
        public List<reorderproduct_list> reorderproduct_list { get; set; }
    }
}
