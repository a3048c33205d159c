/*
 * Links a conversation message, its channel and participant to an order id, on top of result.
 */
using System.Web;

namespace StoryboardAPI.Models
{
    public class MdlOrderNew : result
    {      
            public string channelId { get; set; }
            public string participantId { get; set; }
            public string conversationMessageId { get; set; }
            public string order_gid { get; set; }        
    }
}
