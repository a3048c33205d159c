/*
 * Models a paged product response, a data array plus paging cursors. Also models a location whose
 * coordinates bind under either JSON key through a private Newtonsoft setter.
 */
using Newtonsoft.Json;
using System.Web;

namespace StoryboardAPI.Models
{
    public class MdlMetaProductsRespose
    {
        public Datum[] data { get; set; }
        public Paging paging { get; set; }
    }

    public class Cursors
    {
        public string before { get; set; }
        public string after { get; set; }
    }

    public class Location2
    {
        /// <summary>
        /// Only this public name is written when serializing, because the private alias has no
        /// getter.
        /// </summary>
        public Coordinates coordinations { get; set; }
        // Bird's location body names them "coordinates", as Location11 reads them; either name binds
        [JsonProperty("coordinates")]
        private Coordinates coordinates { set { coordinations = value; } }
        public Location1 location { get; set; }
    }
    public class Coordinates
    {
        public float latitude { get; set; }
        public float longitude { get; set; }
    }
    public class Location1
    {
        public string address { get; set; }
        public string label { get; set; }
    }
}
