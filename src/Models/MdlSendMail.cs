using System.Web;

namespace ems.utilities.Models
{
    /// <summary>
    /// Mail to send: recipients, sender, subject and body.
    /// </summary>
    public class MdlSendMail
    {
        public string[] to_mail { get; set; }
        public string from_mail { get; set; }
        public string subject { get; set; }
        public string body { get; set; }
    }

    public class result1
    {
        public bool status { get; set; }
    }
}
