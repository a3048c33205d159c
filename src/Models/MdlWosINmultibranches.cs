namespace StoryboardAPI.Models.MdlWosINmultibranches
{
    /// <summary>
    /// A branch's Bird WhatsApp settings from hrm_mst_tbranch: workspace, channel and the token sent
    /// as the authorization header.
    /// </summary>
    public class Inmbwhatsappconfiguration
    {
        public string workspace_id { get; set; }
        public string channel_id { get; set; }
        public string access_token { get; set; }
        public string delivery_partner { get; set; }
        public string meta_phone_id { get; set; }
        public string waaccess_token { get; set; }
        public string manager_number { get; set; }
    }

    /// <summary>
    /// A branch's payment gateway keys; razorpay_accname is empty unless the gateway is RAZORPAY.
    /// </summary>
    public class Inmbpaymentgatewayconfiguration
    {
        public string razorpay_accname { get; set; }
        public string razorpay_accpwd { get; set; }
        public string stripe_key { get; set; }
        public string payment_gateway { get; set; }
    }

    /// <summary>
    /// Razorpay's reply to a new payment link.
    /// </summary>
    public class Inmbcreatepaymentlinkresponse
    {
        public string id { get; set; }
        public string short_url { get; set; }
    }

    /// <summary>
    /// An order's amounts with its branch's address, location and manager numbers.
    /// </summary>
    public class Mdllocdetails
    {
        public string order_gid { get; set; }
        public string delivery_cost { get; set; }
        public string kot_tot_price { get; set; }
        public string address1 { get; set; }
        public string branch_location { get; set; }
        public string msgsend_manger { get; set; }
        public string default_tot_amount { get; set; }
        public string discount_amount { get; set; }
        public bool api_message { get; set; }
    }

    /// <summary>
    /// Takeaway form of an order, or the branch chosen for it; zone_gid is filled from the pincode.
    /// </summary>
    public class mdltakeaway : result
    {
        public string order_gid { get; set; }
        public string branch_gid { get; set; }
        public string zone_gid { get; set; }
        public formResponse formResponse { get; set; }
    }
}
