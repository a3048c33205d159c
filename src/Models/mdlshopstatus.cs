/*
 * Reports a shop status for a channel and order, inheriting result.
 */
namespace StoryboardAPI.Models
{
   public class mdlshopstatus:result
    {
        public string channelId { get; set; }
        public string order_id { get; set; }
        public string shop_status { get; set; }
    }
}
