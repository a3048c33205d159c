/*
 * Shipping rate shape: id, active and livemode flags, display name, a fixed amount with currency,
 * tax behaviour and type, with metadata held in an empty class.
 */
using System.Web;

namespace StoryboardAPI.Models
{
    public class shipping
    {
        public string id { get; set; }
        public string _object { get; set; }
        public bool active { get; set; }
        public int created { get; set; }
        public object delivery_estimate { get; set; }
        public string display_name { get; set; }
        public Fixed_Amount fixed_amount { get; set; }
        public bool livemode { get; set; }
        public Metadata3 metadata { get; set; }
        public string tax_behavior { get; set; }
        public object tax_code { get; set; }
        public string type { get; set; }
    }

    public class Fixed_Amount
    {
        public int amount { get; set; }
        public string currency { get; set; }
    }

    /// <summary>
    /// Has no members, so metadata keys in the payload are not kept.
    /// </summary>
    public class Metadata3
    {
    }
}
