/*
 * Carries an order-related payload as plain settable properties with no logic. It holds
 * identifiers, delivery location fields, contact details, a nested message and form response, and
 * six generic input slots.
 */
namespace StoryboardAPI.Models
{
   /// <summary>
   /// Inherits from result, so any members declared there travel with this payload.
   /// </summary>
   public class Mdlcommonlist:result
    {
        public string order_gid { get; set; }
        public string order_instructions { get; set; }
        public Message customer_message { get; set; }
        public string contact_id { get; set; }
        public string hash { get; set; }
        public string channel_id { get; set; }
        public formResponse formResponse { get; set; }
        public string message_id { get; set; }

        public string screen_no { get; set; }

        public string seat_no { get; set; }

        public string room_no { get; set; }

        public string bed_no { get; set; }

        public string order_type { get; set; }
        public string dayof_delivery { get; set; }
        public string contact_email { get; set; }

        public string contactperson_name { get; set; }

        public string referral_code { get; set; }
        public string pin_code { get; set; }
        /// <summary>
        /// The six numbered input fields are untyped strings, and nothing here fixes what each one
        /// holds.
        /// </summary>
        public string input_field1 { get; set; }
        public string input_field2 { get; set; }
        public string input_field3 { get; set; }
        public string input_field4 { get; set; }
        public string input_field5 { get; set; }
        public string input_field6 { get; set; }
        public string general_details { get; set; }
    }
}
