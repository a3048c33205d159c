/*
 * Dining update for an order: address, table number, instructions, the incoming customer message,
 * its contact, channel and message ids, and the submitted form.
 */
using System.Web;

namespace StoryboardAPI.Models
{
    public class Mdlupdatedining : result
    {       
            public string order_gid { get; set; }
            public string address { get; set; }   
            public string c_code { get; set; }
            public string order_instructions { get; set; }
            public Message customer_message { get; set; }
            public string contact_id { get; set; }
            public string hash { get; set; }
            public string channel_id { get; set; }
            public formResponse formResponse { get; set; }
            public string message_id { get; set; }
            public string delivery_price { get; set; }
        
            /// <summary>
            /// Kept as a string, so a table number is not limited to digits.
            /// </summary>
            public string table_number { get; set; }
    
    }
}
