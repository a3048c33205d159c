/*
 * Request payload with an email id and company id, inheriting result.
 */
namespace StoryboardAPI.Models
{
    public class PostUserForgotbuyer: result
    {
        public string email_id { get; set; }
        public string companyid { get; set; }
    }
}
