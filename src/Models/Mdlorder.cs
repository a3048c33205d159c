/*
 * Plain data holders for login inputs, incoming message payloads, Graph mail content and token
 * results, with no logic of their own. Several derive from result and so gain its status flag and
 * message. Several message types nest others, such as Meta holding Order and Receiver holding
 * Connector1. Unset strings, arrays and lists stay null and unset bools read false.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace StoryboardAPI.Models
{
    /// <summary>
    /// The list starts null, so a caller must assign a new List before adding entries; status and
    /// message come from result.
    /// </summary>
    public class userlog : result
    {
        public List<userloglist> userloglist { get; set; } 
    }

    public class logininput
    {
       public string code { get; set; }
    }
    public class loginERPinput
    {
        public string user_code { get; set; }
        public string company_code { get; set; }
    }
    public class loginVendorInput
    {
        public string user_code { get; set; }
        public string pass_word { get; set; }
    }
    public class appVendorInput
    {
        public string app_code { get; set; }
        public string password { get; set; }
    }
    public class otpresponse
    {
        public string otp_flag { get; set; }
    }


    #region------------------Message-------------------------

    /// <summary>
    /// Carries its own status and api_message rather than deriving from result, so it cannot be
    /// passed where a result is expected.
    /// </summary>
    public class mdlIncomingMessage
    {
        public Message message { get; set; }
        public quantitymanualorders jsonResponse { get; set; }
        public string order_gid { get; set; }

        public List<branch_list> branch_list { get; set; }

        public string api_message { get; set; }
        public bool status { get; set; }
    }
    /// <summary>
    /// Each branch derives from result, so one response can hold a separate status and message per
    /// branch beside the outer status.
    /// </summary>
    public class branch_list : result
    {
        public string branch_gid { get; set; }
    }
    public class replyTo
    {
        public string id { get; set; }
        public string order { get; set; }
        public string type { get; set; }
    }

    public class Files
    {
        public File1[] files { get; set; }
    }

    public class Metadata
    {
        public bool isAnimated { get; set; }
    }

    public class list
    {
        public string text { get; set; }
        public string altText { get; set; }

    }
    public class Image
    {
        public String text { get; set; }
        public Image1[] images { get; set; }
    }

    public class Image1
    {
        public String mediaUrl { get; set; }
        public String altText { get; set; }
    }

    public class Text
    {
        public String text { get; set; }
    }

    /// <summary>
    /// Each of the three parts stays null unless set, so readers check each one before use.
    /// </summary>
    public class Meta
    {
        public Extrainformation extraInformation { get; set; }
        public Order order { get; set; }
        public formResponse formResponse { get; set; }
    }

    public class Order
    {
        public Product[] products { get; set; }
    }

    public class Receiver
    {
        public Contact1[] contacts { get; set; }
        public Connector1 connector { get; set; }
    }

    public class Connector1
    {
        public String id { get; set; }
        public String identifierValue { get; set; }
    }

    public class Sender
    {
        public Contact contact { get; set; }
        public Participant participant { get; set; }
    }

    public class incomingMail
    {
        public Msys msys { get; set; }
    }

    public class Msys
    {
        public Relay_Message relay_message { get; set; }
    }
    public class productsmail_list
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    #endregion --------------------Message-------------------
    /// <summary>
    /// A new instance reads status false and access_token null, so status has to be set explicitly.
    /// </summary>
    public class graphtoken
    {
        public string access_token { get; set; }
        public bool status { get; set; }
    }
    //---------------------MS Graph Mail----------
    public class MdlGraphMailContent
    {
        public Message1 message { get; set; }
        /// <summary>
        /// Kept as a string, not a bool, so no conversion happens in this class.
        /// </summary>
        public string saveToSentItems { get; set; }
    }
    public  class Body1
    {
        public string contentType { get; set; }
        public string content { get; set; }
    }

    public class Torecipient
    {
        public Emailaddress emailAddress { get; set; }
    }
    public class Emailaddress
    {
        public string address { get; set; }
    }
    public class MdlStoryboardSystems
    {
        public string customer_name { get; set; }
        public string customer_number { get; set; }
    }

    public class agent
    {
        public string user { get; set; }
        public string value { get; set; }
    }

}
