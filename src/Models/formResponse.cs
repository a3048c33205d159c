/*
 * Shapes a submitted form. formResponse wraps one jsonResponse, whose property names are the
 * form's field keys. These cover name and opt-in, address, delivery and referral details, generic
 * input slots, uploaded documents and expense entries.
 */
using System.Web;

namespace StoryboardAPI.Models
{
    public class formResponse
    {
        public jsonResponse jsonResponse { get; set; }
    }

    public class jsonResponse
    {
        public string first_name { get; set; }
        public string last_name { get; set; }
        /// <summary>
        /// Defaults to false when the form omits the key, so an absent answer and a declined one
        /// look the same.
        /// </summary>
        public bool opt_in { get; set; }
        public string order_instructions { get; set; }
        
        public string address_line1 { get; set; }
        public string address_line2 { get; set; }
        public string city { get; set; }
        public string contactperson_name { get; set; }
        public string state { get; set; }
        public string pin_code { get; set; }

        public string dayof_delivery { get; set; }
        public string contact_email { get; set; }
        public string referral_code { get; set; }
        public string input_field1 { get; set; }
        public string input_field2 { get; set; }
        public string input_field3 { get; set; }
        public string input_field4 { get; set; }
        public string input_field5 { get; set; }
        public string input_field6 { get; set; }
        public string general_details { get; set; }
        public File_Path[] document_picker { get; set; }
        public string expense_amount { get; set; }
        public string transaction_date { get; set; }
        public string expense_refno { get; set; }
        public string txtremarks { get; set; }
        /// <summary>
        /// Distinct from pin_code above; a value binds only to the property whose name matches its
        /// key.
        /// </summary>
        public string pincode { get; set; }
    }

 
}
