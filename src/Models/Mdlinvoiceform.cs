/*
 * Holds invoice data as settable properties: a nested message and form response, customer details,
 * amounts, branch imagery and payment links. The invoiceformdtl class only wraps a JSON response
 * object under formResponse.
 */
namespace StoryboardAPI.Models
{
    public class Mdlinvoiceform
    {
        public Message message { get; set; }
        public invoiceformdtl formResponse { get; set; }
        
        public string customer_name { get; set; }
        public string customer_contactnumber { get; set; }
        public string customer_address { get; set; }
        public string details { get; set; }

        /// <summary>
        /// The amount appears twice, as text in amount and as a double in amount1, and nothing here
        /// keeps the two in step.
        /// </summary>
        public string amount { get; set; }
        public double amount1 { get; set; }
        public string identifierValue { get; set; }
        public string pinvoice_gid { get; set; }
         public string pdf_url { get; set; }
         public string branch_gid { get; set; }
        public string invoice_date { get; set; }
        public string api_message { get; set; }
        public string project_id { get; set; }
        public string version_id { get; set; }
        public string template_status { get; set; }
        public string payment_link { get; set; }
        public string branch_logo { get; set; }
        public string authorized_sign { get; set; }
        /// <summary>
        /// Each image has both a value property and a separate path property.
        /// </summary>
        public string branch_logo_path { get; set; }
        public string authorized_sign_path { get; set; }
        public string transaction_refid { get; set; }
        public string request_ID { get; set; }
        public string upiLink { get; set; }
        public string qr_code { get; set; }
    }
    public class invoiceformdtl
    {
        public invoicejsonresponse jsonResponse { get; set; }
    }
}
