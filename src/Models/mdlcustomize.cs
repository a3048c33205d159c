/*
 * Customization payload over result: a nested form response and message, six generic input fields,
 * general details, referral code, order instructions and shop status.
 */
namespace StoryboardAPI.Models
{
    public class mdlcustomize : result
    {
        public formResponse formResponse { get; set; }
        public Message message { get; set; }
        public string input_field1 { get; set; }
        public string input_field2 { get; set; }
        public string input_field3 { get; set; }
        public string input_field4 { get; set; }
        public string input_field5 { get; set; }
        public string input_field6 { get; set; }
        public string general_details { get; set; }
        public string referral_code { get; set; }
        public string order_instructions { get; set; }
        /// <summary>
        /// shop_status is plain text, and no allowed values are enforced here.
        /// </summary>
        public string shop_status { get; set; }
    }
}
