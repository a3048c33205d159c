/*
 * Pairs a company code with a connection string, inheriting from result.
 */
namespace StoryboardAPI.Models
{
   public class connectionlist:result   
    {
        public string company_code { get; set; }
        public string connection_string { get; set; }

    }
}
