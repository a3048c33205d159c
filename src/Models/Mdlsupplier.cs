/*
 * Supplier login requests and responses, plus result, the shared base that gives many holders a
 * status flag and a message string.
 */
using System.Collections.Generic;
using System.Web;

namespace StoryboardAPI.Models
{
    public class Mdlsupplier
    {

        public List<Postsupplieruser_list> Postsupplieruser_list { get; set; }
        public List<supplierloginResponse> supplierloginResponse { get; set; }
    }
    public class Postsupplieruser_list : result
    {
        public string anchorsupplier_emailid { get; set; }
        public string anchorsupplier_password { get; set; }

        public string company_code { get; set; }

        public string email_id { get; set; }

        public string password { get; set; }
    }

    public class supplierloginResponse : result
    {
        public string token { get; set; }
        public string anchorsupplier_gid { get; set; }
        public string c_code { get; set; }
        public string dashboard_flag { get; set; }
    }

    /// <summary>
    /// status defaults to false and message to null, so every derived object reads status false
    /// until code sets it.
    /// </summary>
    public class result
    {
        public bool status { get; set; }
        public string message { get; set; }
    }

    public class Servicewindows
    {
        /// <summary>
        /// Typed as object, so readers check its runtime type before use.
        /// </summary>
        public object serviceWindowExpireAt { get; set; }
    }
}
