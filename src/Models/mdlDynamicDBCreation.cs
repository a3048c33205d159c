/*
 * Extends result with a single otp string.
 */
using System.Web;

namespace StoryboardAPI.Models
{
    public class mdlDynamicDBCreation : result
    {
        public string otp { get; set; }
    }
}
