/*
 * Status and message strings only, and this class does not inherit result.
 */
namespace StoryboardAPI.Models
{
    public class kanakkuresult
    {
        public string status { get; set; }

        public string msg { get; set; }

    }
}
