/*
 * Ties an order and customer phone to a B2B value and a branch.
 */
using System.Web;

namespace StoryboardAPI.Models
{
    public class Mdlb2bcustomer:result
    {
        public string order_gid { get; set; }
        public string customer_phone { get; set; }
        public string B2B { get; set; }
        public string branch_gid { get; set; }
    }
}
