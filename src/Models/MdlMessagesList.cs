/*
 * Shapes a page of messages. MdlMessagesList holds the results plus a nextPageToken for the next
 * page. Each messageList entry nests a sender contact, a receiver connector, a body with an
 * optional location, metadata, a reply reference and parts. The other classes are only those
 * nested shapes, so each bound JSON object lands in the matching typed property.
 */
using System;
using System.Web;
namespace StoryboardAPI.Models
{
    public class MdlMessagesList
    {
        /// <summary>
        /// Stays null when the response omits it.
        /// </summary>
        public string nextPageToken { get; set; }
        public messageList[] results { get; set; }
    }

    public class messageList
    {
        public string id { get; set; }
        public string channelId { get; set; }
        public Sender11 sender { get; set; }
        public Receiver1 receiver { get; set; }
        public Body11 body { get; set; }
        public Meta1 meta { get; set; }
        public string reference { get; set; }
        public Replyto replyTo { get; set; }
        public Part[] parts { get; set; }
        public string status { get; set; }
        public string reason { get; set; }
        public string direction { get; set; }
        public Context context { get; set; }
        /// <summary>
        /// Value types such as this int and the DateTime fields below fall back to 0 and
        /// DateTime.MinValue when the key is absent, so a missing value looks the same as a real
        /// zero or minimum date.
        /// </summary>
        public int chargeableUnits { get; set; }
        public DateTime lastStatusAt { get; set; }
        public DateTime createdAt { get; set; }
        public DateTime updatedAt { get; set; }
        /// <summary>
        /// Typed as object, so it holds whatever the deserializer produces for this key, null
        /// included.
        /// </summary>
        public object batchId { get; set; }
    }

    public class Sender11
    {
        public Contact contact { get; set; }
    }

    public class Annotations
    {
        public string name { get; set; }
    }

    public class Receiver1
    {
        public Connector connector { get; set; }
    }

    public class Connector
    {
        public string id { get; set; }
        public string identifierValue { get; set; }
    }

    public class Body11
    {
        public string type { get; set; }
        public Location11 location { get; set; }
    }

    public class Location11
    {
        public Coordinates1 coordinates { get; set; }
        /// <summary>
        /// A second, inner location holding the address and label, kept apart from the coordinates
        /// beside it.
        /// </summary>
        public Location111 location { get; set; }
    }

    public class Coordinates1
    {
        public float latitude { get; set; }
        public float longitude { get; set; }
    }

    public class Location111
    {
        public string address { get; set; }
        public string label { get; set; }
    }

    public class Meta1
    {
        public Extrainformation1 extraInformation { get; set; }
    }

    public class Extrainformation1
    {
        public string timestamp { get; set; }
        public string user_locale { get; set; }
    }

    public class Replyto
    {
        public string id { get; set; }
        public int order { get; set; }
        public string type { get; set; }
    }

    /// <summary>
    /// Has no members, so a context object in the payload is accepted but none of its keys are
    /// kept.
    /// </summary>
    public class Context
    {
    }

    public class Part
    {
        public string platformReference { get; set; }
    }

}
