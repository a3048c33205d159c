/*
 * Order payload on top of result: customer email, order and branch ids, delivery address, contact
 * name, pin code, line total and delivery cost, all as strings that callers must parse.
 */
using System.Web;

namespace StoryboardAPI.Models
{
    public class MdlIncomingOrder : result
    {
        public string email { get; set; }
        public string order_id { get; set; }
        public string line_items_total { get; set; }
        public string branch_gid { get; set; }
        public string order_gid { get; set; }
        public string address { get; set; }
        public string contactperson_name { get; set; }
        public string pin_code { get; set; }
        public string delivery_cost { get; set; }

    }
    
}
