/*
 * Declares the JSON shapes for chat messages, login requests and replies, payment and WhatsApp
 * settings, and Mealshift delivery calls. Every type is a set of auto-properties except d, whose
 * constructor fills both of its values. Property names are the JSON keys, so renaming one changes
 * what is sent or read. The classes with no members serialize as {}, and Json.NET ignores any
 * incoming properties they lack.
 */
using System.Collections.Generic;
using System.Web;

namespace StoryboardAPI.Models
{
    #region------------------Message-------------------------

    /// <summary>
    /// Incoming chat message; body holds the content, sender the contact and participant.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// body, sender and meta stay null when the incoming JSON omits them.
        /// </summary>
        public Body body { get; set; }
        public Sender sender { get; set; }
        public Meta meta { get; set; }
        public string status { get; set; }
        public string channelId { get; set; }
        public string conversationMessageId { get; set; }
        public string messageId { get; set; }
    }

    /// <summary>
    /// Message content; type says which of text, image, file or location is filled.
    /// </summary>
    public class Body
    {
        public string type { get; set; }
        public Text text { get; set; }
        public Image image { get; set; }
        public Files file { get; set; }
        public Location2 location { get; set; }
    }

    public class Participant
    {
        public string participantId { get; set; }
    }

    public class Contact
    {
        public string contactId { get; set; }
    }

    public class Contact1
    {
        public string id { get; set; }
    }

    public class Product
    {
        public string externalProductId { get; set; }
        public Product_price price { get; set; }
        public int quantity { get; set; }
    }

    /// <summary>
    /// Price as amount scaled by 10^exponent, in currencyCode.
    /// </summary>
    public class Product_price
    {
        public double amount { get; set; }
        public double exponent { get; set; }
        public string currencyCode { get; set; }
    }

    public class File1
    {
        public string mediaUrl { get; set; }
        public string contentType { get; set; }
    }

    public class Result
    {
        public string id { get; set; }
    }

    /// <summary>
    /// Message1, Extrainformation and Relay_Message declare no properties, so they carry no data in
    /// either direction.
    /// </summary>
    public class Message1
    {
    }

    public class Extrainformation
    {
    }

    public class Relay_Message
    {
    }

    #endregion --------------------Message-------------------

    /// <summary>
    /// userloglist, sys_menu, Datum, Paging and Invoice_Data also have no properties; serializing
    /// one writes {}.
    /// </summary>
    public class userloglist
    {
    }

    public class sys_menu
    {
    }

    public class Datum
    {
    }

    public class Paging
    {
    }

    public class Invoice_Data
    {
    }

    public class invoicejsonresponse
    {
        /// <summary>
        /// Every invoice field is a string, amount included, so number formatting is left to
        /// whoever fills it.
        /// </summary>
        public string amount { get; set; }
        public string customer_address { get; set; }
        public string customer_contactnumber { get; set; }
        public string customer_name { get; set; }
        public string details { get; set; }
    }

    #region------------------Login-------------------------

    /// <summary>
    /// Derives from result, so its JSON carries those members alongside its own.
    /// </summary>
    public class PostUserLogin : result
    {
        public string code { get; set; }
        public string company_code { get; set; }
        public string email { get; set; }
        public string email_id { get; set; }
    }

    public class PostUserForgot : result
    {
        public string companyid { get; set; }
        public string email_id { get; set; }
        public string forgot_pwd { get; set; }
    }

    public class buyeruser_list
    {
        public string buyer_emailid { get; set; }
        public string buyer_password { get; set; }
        public string company_code { get; set; }
    }

    /// <summary>
    /// The anchorbuyer_* keys belong to a different request body than the buyer_* keys above; the
    /// two classes do not read each other's JSON.
    /// </summary>
    public class Postbuyeruser_list
    {
        public string anchorbuyer_emailid { get; set; }
        public string anchorbuyer_password { get; set; }
        public string company_code { get; set; }
    }

    public class buyerloginResponse : result
    {
        public string anchorbuyer_gid { get; set; }
        public string buyer_gid { get; set; }
        public string c_code { get; set; }
        public string dashboard_flag { get; set; }
        public string token { get; set; }
    }

    #endregion --------------------Login-------------------

    #region------------------Payment and WhatsApp-------------------------

    public class paymentgatewayconfiguration1
    {
        /// <summary>
        /// The Razorpay account fields and the Stripe key sit side by side, next to
        /// payment_gateway.
        /// </summary>
        public string payment_gateway { get; set; }
        public string razorpay_accname { get; set; }
        public string razorpay_accpwd { get; set; }
        public string stripe_key { get; set; }
    }

    public class whatsappconfiguration1
    {
        public string access_token { get; set; }
        public string channel_id { get; set; }
        public string workspace_id { get; set; }
    }

    public class MdlStripeCheckout
    {
        public string id { get; set; }
        public string url { get; set; }
    }

    public class MdlStripePaymentLink
    {
        public string id { get; set; }
        public string url { get; set; }
    }

    public class MdlRazorpayResponse
    {
        public string short_url { get; set; }
    }

    /// <summary>
    /// Currency symbol and an amount spelled out in words.
    /// </summary>
    public class currency
    {
        public string symbol { get; set; }
        public string number2words { get; set; }
    }

    public class MdlContactResponse
    {
        /// <summary>
        /// featuredIdentifiers is null when the reply omits it.
        /// </summary>
        public Featuredidentifier[] featuredIdentifiers { get; set; }
    }

    /// <summary>
    /// Reply to a sent message; receiver.contacts[0].id is the contact it went to.
    /// </summary>
    public class Results
    {
        public string id { get; set; }
        public string status { get; set; }
        public string direction { get; set; }
        public Receiver receiver { get; set; }
    }

    /// <summary>
    /// Pair of values returned as a response, e.g. new d&lt;bool, string&gt;(true, "...").
    /// </summary>
    public class d<T1, T2>
    {
        /// <summary>
        /// Sets both values at construction; the public setters still allow changing them later.
        /// </summary>
        public d(T1 status, T2 message)
        {
            this.status = status;
            this.message = message;
        }

        /// <summary>
        /// Serialized as status and message, so new d&lt;bool, string&gt;(true, "ok") becomes
        /// {"status":true,"message":"ok"}.
        /// </summary>
        public T1 status { get; set; }
        public T2 message { get; set; }
    }

    #endregion --------------------Payment and WhatsApp-------------------

    #region------------------Mealshift-------------------------

    public class msorder
    {
        public string id { get; set; }
        public string clientReference { get; set; }
        /// <summary>
        /// The C# types are named customer1, payment1 and location, but the JSON keys are customer,
        /// payment and location.
        /// </summary>
        public customer1 customer { get; set; }
        public payment1 payment { get; set; }
        public location location { get; set; }
    }

    public class customer1
    {
        public string name { get; set; }
        public string phone { get; set; }
    }

    public class payment1
    {
        public string paymentType { get; set; }
        /// <summary>
        /// amount is an int here, unlike the double amounts elsewhere in this file.
        /// </summary>
        public int amount { get; set; }
    }

    public class location
    {
        public string fullAddress { get; set; }
    }

    public class MdlmealShiftquote
    {
        public string address { get; set; }
        public string clientReference { get; set; }
    }

    public class Mdlorderres
    {
        public string id { get; set; }
    }

    /// <summary>
    /// Token with its lifetime in seconds.
    /// </summary>
    public class Msexpiretoken
    {
        public string token { get; set; }
        /// <summary>
        /// expiresIn is a double, so a fractional lifetime in the reply is kept.
        /// </summary>
        public double expiresIn { get; set; }
    }

    public class Rootobject3
    {
        public Rootobject3_price price { get; set; }
    }

    public class Rootobject3_price
    {
        /// <summary>
        /// DecimalPlaces is read from the price object of the reply, as a double.
        /// </summary>
        public double DecimalPlaces { get; set; }
    }

    #endregion --------------------Mealshift-------------------
}
