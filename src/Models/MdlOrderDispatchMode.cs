/*
 * Carries one order through dispatch: ids for the order, invoice, branch and zone, the chosen
 * dispatch and payment modes, delivery and pricing figures, and the incoming customer message with
 * its form response. Two nested classes carry per-product issued quantities and any out-of-stock
 * product for an order.
 */
using System.Collections.Generic;
using System.Web;

namespace StoryboardAPI.Models
{
    public class MdlOrderDispatchMode : result
    {
        public string order_gid { get; set; }
        public string pinvoice_gid { get; set; }
        public string onboard_gid { get; set; }
        public string dispatch_mode { get; set; }
        public string discount_amount { get; set; }
        public string branch_gid { get; set; }
        public string redirect_URL { get; set; }
        public string dp_order { get; set; }
        public string pin_code { get; set; }
        public string address { get; set; }
        public string delivery_cost { get; set; }
        public string c_code { get; set; }
        public string order_instructions { get; set; }
        public string payment_link { get; set; }        
        public string payment_mode { get; set; }
        public Message customer_message { get; set; }
        public string contact_id { get; set; }
        public string hash { get; set; }
        public string channel_id { get; set; }
        public formResponse formResponse { get; set; }
        public string message_id { get; set; }
        public string delivery_price { get; set; }
        public string dayof_delivery { get; set; }
        public string referral_code { get; set; }
        public string contact_email { get; set; } 
        public string kot_total_price { get; set; }
        public string estimate_total { get; set; }
        public string cashback_amt { get; set; }
        public string zone_gid { get; set; }
        public string out_of_stock { get; set; }



        /// <summary>
        /// Nested inside MdlOrderDispatchMode, so code elsewhere names it
        /// MdlOrderDispatchMode.mdlquantitylist; the list property shares its element type's name,
        /// which C# resolves from context.
        /// </summary>
        public class mdlquantitylist:result
        {
            public List<quantitylist> quantitylist { get; set; }
            public string outofstockproduct { get; set; }
            public string order_gid { get; set; }
        }
        /// <summary>
        /// One product line; issued_qty and product_quantity are separate strings, so any
        /// comparison between them is left to callers.
        /// </summary>
        public class quantitylist : result
        {
            public string product_gid { get; set; }
            public string issued_qty { get; set; }
            public string product_quantity { get; set; }
            public string branch_gid { get; set; }
        }
    }



}
