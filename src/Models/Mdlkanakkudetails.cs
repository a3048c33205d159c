/*
 * Describes an order with its totals, payment, delivery tracking and customer details, plus a list
 * of sales line items. Mdlkanakkudetails derives from result and holds the header fields. Each
 * SalesItem in salesDetails carries one line's product, quantity, rate, tax id and totals. Nothing
 * here computes or checks the totals, so whoever fills the object must set the values
 * consistently.
 */
using System;
using System.Collections.Generic;

namespace StoryboardAPI.Models
{
    public class Mdlkanakkudetails : result
    {
        public string order_gid { get; set; }
        public string c_code { get; set; }
        public string kot_gid { get; set; }
        public string order_id { get; set; }
        public string branch_gid { get; set; }
        public string order_status { get; set; }
        /// <summary>
        /// Monetary fields use decimal, which avoids binary rounding on amounts, and weight and
        /// delivery_km use decimal as well.
        /// </summary>
        public decimal line_items_total { get; set; }
        public decimal kot_tot_price { get; set; }
        public string customer_phone { get; set; }
        public string contact_id { get; set; }
        public string source { get; set; }
        public string promo_code { get; set; }
        public string message_id { get; set; }
        public decimal discount_amount { get; set; }
        public decimal kot_delivery_charges { get; set; }
        public string payment_mode { get; set; }
        /// <summary>
        /// Dates here are mostly strings, while order_creation is a DateTime, so the two kinds
        /// cannot be swapped without parsing.
        /// </summary>
        public string created_date { get; set; }
        public string dayof_delivery { get; set; }
        public string created_by { get; set; }
        /// <summary>
        /// order_type is an int, while order_type1 holds a string alongside it, and the class does
        /// not tie one to the other.
        /// </summary>
        public int order_type { get; set; }
        public string payment_method { get; set; }
        public string order_type1 { get; set; }
        public string payment_status { get; set; }
        public string payment_link { get; set; }
        public string payment_message { get; set; }
        public string manager_message { get; set; }
        public string address { get; set; }
        public string contactperson_name { get; set; }
        public string contact_email { get; set; }
        public string kitchen_status { get; set; }
        public string preparing_status { get; set; }
        public string delivery_status { get; set; }
        public string order_eta { get; set; }
        public string eta_time { get; set; }
        public string order_instructions { get; set; }
        public string salesorder_gid { get; set; }
        public string reject_reason { get; set; }
        public string latitude_to { get; set; }
        public string longitude_to { get; set; }
        public string deliveryOrder_id { get; set; }
        public string estimated_pickup_time { get; set; }
        public string tracking_link { get; set; }
        public string from_tracking_url { get; set; }
        public string to_tracking_url { get; set; }
        public string do_status { get; set; }
        public string shipment { get; set; }
        public decimal delivery_fee_amount { get; set; }
        public decimal weight_fee_amount { get; set; }
        public string opt_in { get; set; }
        public decimal weight { get; set; }
        public string owner_message { get; set; }
        public string table_number { get; set; }
        public string general_details { get; set; }
        public string referral_code { get; set; }
        public string order_notes { get; set; }
        public string pincode { get; set; }
        public string refund_id { get; set; }
        public string orderreferral_code { get; set; }
        public string dp_order { get; set; }
        public decimal addon_charges { get; set; }
        public string mail_sent { get; set; }
        public string tracking_message { get; set; }
        public DateTime order_creation { get; set; }
        public decimal delivery_km { get; set; }

        /// <summary>
        /// Stays null until assigned because no constructor creates the list, so callers should
        /// check for null before iterating.
        /// </summary>
        public List<SalesItem> salesDetails { get; set; }

    }

    /// <summary>
    /// One sales line: pid and taxid are ints, while qty, salesrate, sstotalWdisc and totalamt are
    /// decimals.
    /// </summary>
    public class SalesItem
    {
        public int pid { get; set; }
        public string pname { get; set; }
        public int isno { get; set; }
        public decimal qty { get; set; }
        public decimal salesrate { get; set; }
        public int taxid { get; set; }
        /// <summary>
        /// sstotalWdisc and totalamt are stored independently, so neither is derived from qty times
        /// salesrate.
        /// </summary>
        public decimal sstotalWdisc { get; set; }
        public decimal totalamt { get; set; }
    }
}
