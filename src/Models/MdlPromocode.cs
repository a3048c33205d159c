/*
 * Promo code request and result for an order, with discount, minimum and maximum amounts and an
 * is_percentage flag, all held as strings.
 */
using System.Web;

namespace StoryboardAPI.Models
{
    public class MdlPromocode : result
    {        
            public string order_gid { get; set; }
            public string promo_code { get; set; }
            public string discount_amount { get; set; }
            public Message customer_message { get; set; }
            public string min_amount { get; set; }
            public string max_amount { get; set; }
            public string is_percentage { get; set; }
        
    }
}
