/*
 * Location for an order: latitude, longtitude and formatted address as strings, plus pincode and
 * zone id.
 */
using System.Web;

namespace StoryboardAPI.Models
{
    public class Mdlgetlocation : result
    {
        public string latitude { get; set; }
        public string longtitude { get; set; }
        public string order_gid { get; set; }
        public string formatted_address { get; set; }
         
        public string pincode { get; set; }
        public string zone_gid { get; set; }
       

    }
}
