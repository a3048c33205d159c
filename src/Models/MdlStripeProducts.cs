/*
 * Holds a c_code and table selector plus checkout settings shapes: post-completion behaviour with
 * a hosted confirmation message, invoice creation, and phone and tax id collection toggles.
 */
using System.Web;

namespace StoryboardAPI.Models
{
    public class MdlStripeProducts
    {
        public string c_code { get; set; }
        public string table { get; set; }
    }

    public class After_Completion
    {
        public Hosted_Confirmation hosted_confirmation { get; set; }
        public string type { get; set; }
    }

    public class Hosted_Confirmation
    {
        public object custom_message { get; set; }
    }

    

    public class Invoice_Creation
    {
        /// <summary>
        /// Stays false when the key is absent, as do the other enabled flags here.
        /// </summary>
        public bool enabled { get; set; }
        public Invoice_Data invoice_data { get; set; }
    }

    

    public class Phone_Number_Collection
    {
        public bool enabled { get; set; }
    }

    public class Tax_Id_Collection
    {
        public bool enabled { get; set; }
    }
}
