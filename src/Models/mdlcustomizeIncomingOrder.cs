/*
 * Identifies an incoming order by id, gid and contact person name, over result.
 */
namespace StoryboardAPI.Models
{
    public class MdlcustomizeIncomingOrder : result
    {
        public string order_id { get; set; }
        public string order_gid { get; set; }
        public string contactperson_name { get; set; }
    }
}
