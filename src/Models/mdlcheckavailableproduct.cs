/*
 * Carries an order id and type with a list of products, each item holding a product id and name.
 */
using System.Collections.Generic;

namespace StoryboardAPI.Models
{
    public class mdlcheckavailableproduct: result 
    {
        public string order_gid { get; set; }
        public string order_type { get; set; }
        public List<avlproduct_List> avlproduct_List { get; set; }
    }

    public class avlproduct_List
    {
        public string product_gid { get; set; }
        public string product_name { get; set; }
    }
}
