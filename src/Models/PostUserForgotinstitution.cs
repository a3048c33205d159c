/*
 * Same shape as the buyer variant: email id and company id over result.
 */
namespace StoryboardAPI.Models
{
    public class PostUserForgotinstitution: result
    {
        public string email_id { get; set; }
        public string companyid { get; set; }
    }
}
