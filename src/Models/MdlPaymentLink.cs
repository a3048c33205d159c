/*
 * Small settings shapes for a payment link: an adaptive pricing flag, a payment method
 * configuration id and parent, and the card 3-D Secure request setting.
 */
using System.Web;

namespace StoryboardAPI.Models
{
    public class Adaptive_Pricing
    {
        public bool enabled { get; set; }
    }

    public class Payment_Method_Configuration_Details
    {
        public string id { get; set; }
        public object parent { get; set; }
    }

  

    public class Payment_Method_Options
    {
        public Card card { get; set; }
    }

    public class Card
    {
        public string request_three_d_secure { get; set; }
    }
}
