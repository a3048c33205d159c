/*
 * Catalogue view of one product within an order: product id, name and image, branch, the
 * waphone_number and the customer phone.
 */
using System.Web;

namespace StoryboardAPI.Models
{
    public class Mdlcatalogview:result
    {   
        public string order_gid { get; set; }
        public string product_gid { get; set; }
        public string waphone_number { get; set; }
        public string product_name { get; set; }
        public string product_image { get; set; }
        public string branch_gid { get; set; }
        public string customer_phone { get; set; }
    }
}
