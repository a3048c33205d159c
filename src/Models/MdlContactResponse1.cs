/*
 * Wraps a results array, a key/value identifier pair, and two empty classes that keep no fields
 * from bound input.
 */
using System.Web;

namespace StoryboardAPI.Models
{
    public class MdlContactResponse1
    {
        public Result[] results { get; set; }
    }

    

    public class Featuredidentifier
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    

    public class Metadata1
    {
    }

    public class Metadata2
    {
    }
}
