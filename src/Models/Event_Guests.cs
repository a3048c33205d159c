/*
 * Guest entry holding an email plus its creation and last-update timestamps.
 */
using System;
using System.Web;

namespace StoryboardAPI.Models
{
    public class Event_Guests
    {
        public DateTime created_at { get; set; }
        public string email { get; set; }
        public DateTime updated_at { get; set; }
    }
}
