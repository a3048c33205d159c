/*
 * Data-only classes nested inside MdlgoogleMaps that carry three kinds of payload. The first is a
 * geocoding reply: googlemaps with its results, geometry and address parts. The second is an order
 * submission wrapped in credentials, running from save_order_json down through Orderinfo1 to
 * restaurant, customer, order, items and tax, together with its save and status replies. The third
 * is a point-of-sale transaction with items, tenders and details. None of them has behaviour:
 * every member is a public auto-property, so strings, arrays, lists and object members start as
 * null, and numeric and bool members start at 0 or false until assigned.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace StoryboardAPI.Models
{
    public class MdlgoogleMaps
    {
        /// <summary>
        /// Root of a geocoding reply: status is a plain string and results an array that stays null
        /// until assigned, so reading results[0] needs both a null check and a length check.
        /// </summary>
        public class googlemaps
        {
            public Result[] results { get; set; }
            public string status { get; set; }
        }

        public class Result
        {
            public Address_Components[] address_components { get; set; }
            public string formatted_address { get; set; }
            /// <summary>
            /// Holds the point coordinates in location and the bounding box in viewport.
            /// </summary>
            public Geometry geometry { get; set; }
            public Navigation_Points[] navigation_points { get; set; }
            /// <summary>
            /// A bool, so it reads false both when the match was full and when the value was never
            /// set.
            /// </summary>
            public bool partial_match { get; set; }
            public string place_id { get; set; }
            public string[] types { get; set; }
        }

        public class Geometry
        {
            public Location location { get; set; }
            public string location_type { get; set; }
            public Viewport viewport { get; set; }
        }

        public class Location
        {
            public float lat { get; set; }
            public float lng { get; set; }
        }

        /// <summary>
        /// Bounding box given as two corners; Northeast and Southwest have the same two members as
        /// Location but are separate types, so a value of one cannot be assigned to another without
        /// copying lat and lng.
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

        public class Address_Components
        {
            public string long_name { get; set; }
            public string short_name { get; set; }
            public string[] types { get; set; }
        }

        public class Navigation_Points
        {
            public Location1 location { get; set; }
        }

        /// <summary>
        /// Kept apart from Location because its members are named latitude and longitude rather
        /// than lat and lng.
        /// </summary>
        public class Location1
        {
            public float latitude { get; set; }
            public float longitude { get; set; }
        }

        /// <summary>
        /// Outer envelope of an order submission: the three credential strings sit beside
        /// orderinfo, and the order itself sits two levels down, reached as orderinfo.OrderInfo.
        /// </summary>
        public class save_order_json
        {
            public string app_key { get; set; }
            public string app_secret { get; set; }
            public string access_token { get; set; }
            public Orderinfo orderinfo { get; set; }
        }

        public class Orderinfo
        {
            public Orderinfo1 OrderInfo { get; set; }
        }

        /// <summary>
        /// Groups the five parts of one order; Restaurant, Customer and Order each wrap a single
        /// details object, while OrderItem and Tax each wrap a list.
        /// </summary>
        public class Orderinfo1
        {
            public Restaurant Restaurant { get; set; }
            public Customer Customer { get; set; }
            public Order Order { get; set; }
            public Orderitem OrderItem { get; set; }
            public Tax Tax { get; set; }
        }

        public class Restaurant
        {
            public Details details { get; set; }
        }

        public class Details
        {
            public string res_name { get; set; }
            public string address { get; set; }
            public string contact_information { get; set; }
            public string restID { get; set; }
        }

        public class Customer
        {
            public Details1 details { get; set; }
        }

        /// <summary>
        /// latitude and longitude are strings here, unlike the float members of Location, so moving
        /// a geocoded point into this class needs a conversion, for example 12.97f written out as
        /// "12.97".
        /// </summary>
        public class Details1
        {
            public string email { get; set; }
            public string name { get; set; }
            public string address { get; set; }
            public string phone { get; set; }
            public string latitude { get; set; }
            public string longitude { get; set; }
        }

        public class Order
        {
            public Details2 details { get; set; }
        }

        /// <summary>
        /// Money amounts, dates and times are all strings, so this type enforces no number or date
        /// format; urgent_order, urgent_time and enable_delivery are the only typed members, and
        /// enable_delivery is an int rather than a bool.
        /// </summary>
        public class Details2
        {
            public string orderID { get; set; }
            public string preorder_date { get; set; }
            public string preorder_time { get; set; }
            public string advanced_order { get; set; }
            public string order_type { get; set; }
            public string total { get; set; }
            public string discount_total { get; set; }
            public string tax_total { get; set; }
            public string discount_type { get; set; }
            public string description { get; set; }
            public string created_on { get; set; }
            public string payment_type { get; set; }
            public string delivery_charges { get; set; }
            public bool urgent_order { get; set; }
            public int urgent_time { get; set; }
            public int enable_delivery { get; set; }
            public string callback_url { get; set; }
            public string packing_charges { get; set; }
            public string service_charge { get; set; }
            public string otp { get; set; }
}

        public class Orderitem
        {
            public List<Detail> details { get; set; }
        }

        /// <summary>
        /// One ordered item; price, final_price and quantity are strings, and item_tax and
        /// AddonItem are lists that stay null, not empty, when nothing is assigned.
        /// </summary>
        public class Detail
        {
            public string id { get; set; }
            public string name { get; set; }
            public string item_discount { get; set; }
            public string price { get; set; }
            public string final_price { get; set; }
            public string quantity { get; set; }
            public string gst_liability { get; set; }
            public string variation_name { get; set; }
            public string variation_id { get; set; }
            public List<Item_Tax> item_tax { get; set; }
            public List<Addonitem> AddonItem { get; set; }
        }

        /// <summary>
        /// group_id is the only int here; every other member of an add-on is a string.
        /// </summary>
        public class Addonitem
        {
            public string id { get; set; }
            public string name { get; set; }
            public string group_name { get; set; }
            public string price { get; set; }
            public int group_id { get; set; }
            public string quantity { get; set; }
        }

        public class Item_Tax
        {
            public string id { get; set; }
            public string name { get; set; }
            public string amount { get; set; }
        }


        public class Tax
        {
            public List<Detail2> details { get; set; }
        }

        /// <summary>
        /// One order-level tax or charge line; type, price and tax are all free-form strings.
        /// </summary>
        public class Detail2
        {
            public string id { get; set; }
            public string title { get; set; }
            public string type { get; set; }
            public string price { get; set; }
            public string tax { get; set; }
            public string restaurant_liable_amt { get; set; }
        }
        //Orderresponse

        public class saveorderresponse
        {
            /// <summary>
            /// success is a string rather than a bool, so callers must compare its text instead of
            /// testing it directly.
            /// </summary>
            public string success { get; set; }
            public string message { get; set; }
            public string restID { get; set; }
            public string clientOrderID { get; set; }
            public string orderID { get; set; }
        }

        /// <summary>
        /// Status reply for a submitted order; the two minimum times are ints that read 0 when
        /// never set, which cannot be told apart from a real zero.
        /// </summary>
        public class orderstatusresponse
        {
            public string restID { get; set; }
            public string orderID { get; set; }
            public string status { get; set; }
            public string rider_phone_number { get; set; }
            public string cancel_reason { get; set; }
            public string is_modified { get; set; }
            public int minimum_delivery_time { get; set; }
            public int minimum_prep_time { get; set; }
        }

        /// <summary>
        /// Line shape for a point-of-sale product: unitPrice and quantity are strings here, while
        /// Transactionitem holds the same kinds of values as float and int.
        /// </summary>
        public class eposdetail
        {
            public string productId { get; set; }
            public string unitPrice { get; set; }
            public string notes { get; set; }
            public string quantity { get; set; }
            public List<epostax> taxRates { get; set; }
        }

        public class epostax
        {
            public string name { get; set; }
            /// <summary>
            /// An int, so a rate can only be a whole percent, for example 20 but not 12.5.
            /// </summary>
            public int percentage { get; set; }
            public int priority { get; set; }
        }

        /// <summary>
        /// Point-of-sale transaction; its many object-typed members accept any value, including
        /// null, and have no compile-time type, so code reading them must cast. TransactionItems,
        /// Tenders and TransactionDetails are arrays whose elements each carry their own
        /// TransactionId.
        /// </summary>
        public class epostransactionorder
        {
            public int Id { get; set; }
            public object CustomerId { get; set; }
            public int StaffId { get; set; }
            public object TableId { get; set; }
            public int DeviceId { get; set; }
            public string Device { get; set; }
            /// <summary>
            /// DateTime is a value type, so it holds DateTime.MinValue rather than null when never
            /// set.
            /// </summary>
            public DateTime DateTime { get; set; }
            public int StatusId { get; set; }
            public string Barcode { get; set; }
            public int ServiceType { get; set; }
            public float TotalAmount { get; set; }
            public object ServiceCharge { get; set; }
            public object Gratuity { get; set; }
            public float DiscountValue { get; set; }
            public float NonDiscountable { get; set; }
            public float NonTax { get; set; }
            public object DiscountReasonId { get; set; }
            public object ReferenceCode { get; set; }
            public object Table { get; set; }
            public Transactionitem[] TransactionItems { get; set; }
            public object MiscProductItems { get; set; }
            public object OtherItems { get; set; }
            public Tender[] Tenders { get; set; }
            public object OtherTenders { get; set; }
            public Transactiondetail[] TransactionDetails { get; set; }
            public object Taxes { get; set; }
            public bool AdjustStock { get; set; }
        }

        /// <summary>
        /// Quantity is an int, so fractional quantities do not fit; UnitPrice and UnitPriceExcTax
        /// are stored as separate values, and neither is computed from the other.
        /// </summary>
        public class Transactionitem
        {
            public int Id { get; set; }
            public int TransactionId { get; set; }
            public int ProductId { get; set; }
            public float UnitPrice { get; set; }
            public float UnitPriceExcTax { get; set; }
            public float CostPrice { get; set; }
            public object TaxGroupId { get; set; }
            public float TaxAmount { get; set; }
            public int Quantity { get; set; }
            public object DiscountAmount { get; set; }
            public object DiscountReasonId { get; set; }
            public object DiscountAmountExcTax { get; set; }
            public object RefundReasonId { get; set; }
            public string Notes { get; set; }
            public bool PrintOnOrder { get; set; }
            public object MultipleChoiceProductId { get; set; }
            public object ParentId { get; set; }
            public bool IsTaxExempt { get; set; }
            public object MeasurementDetails { get; set; }
            public object Taxes { get; set; }
            public object[] MultipleChoiceItems { get; set; }
            public bool CourseFired { get; set; }
        }

        /// <summary>
        /// One payment against the transaction; Amount and ChangeGiven are floats and IsCashback a
        /// bool, while PspReference, Last4 and Bin are object-typed and may hold null.
        /// </summary>
        public class Tender
        {
            public int TransactionId { get; set; }
            public int TenderTypeId { get; set; }
            public float Amount { get; set; }
            public float ChangeGiven { get; set; }
            public bool IsCashback { get; set; }
            public string Type { get; set; }
            public float PlatformFees { get; set; }
            public object PspReference { get; set; }
            public object Last4 { get; set; }
            public object Bin { get; set; }
        }

        /// <summary>
        /// A Name and Value pair of strings with four bool display flags, each of which starts
        /// false when not assigned.
        /// </summary>
        public class Transactiondetail
        {
            public int TransactionId { get; set; }
            public string Name { get; set; }
            public string Value { get; set; }
            public bool ShowOnTill { get; set; }
            public bool PrintOnOrder { get; set; }
            public bool PrintOnReceipt { get; set; }
            public bool ShowOnKDS { get; set; }
        }
    }
}
