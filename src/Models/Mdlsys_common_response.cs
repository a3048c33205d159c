/*
 * Request and reply shapes for institution login and menus; most of them derive from result, so
 * they carry its members alongside their own lists and strings.
 */
using System.Collections.Generic;
using System.Web;

namespace StoryboardAPI.Models
{
    /// <summary>
    /// Both lists stay null until assigned.
    /// </summary>
    public class Mdlinstitution : result
    {
        public List<Postinstitutionuser_list> Postinstitutionuser_list { get; set; }
        public List<institutionloginResponse> institutionloginResponse { get; set; }
    }

    public class Postinstitutionuser_list : result
    {
        public string institution_emailid { get; set; }
        public string institution_password { get; set; }
        public string company_code { get; set; }
        public string email_id { get; set; }
        public string password { get; set; }
    }

    public class institutionloginResponse : result
    {
        public string token { get; set; }
        public string institution_gid { get; set; }
        public string c_code { get; set; }
        public string dashboard_flag { get; set; }
    }

    public class menu_response : result
    {
        public List<sys_menu> menu_list { get; set; }
    }

    /// <summary>
    /// Menu entries nest two levels: a sys_submenu holds sys_sub1menu items, which have only text
    /// and sref and no further submenu.
    /// </summary>
    public class sys_submenu
    {
        public string text { get; set; }
        public string sref { get; set; }
        public List<sys_sub1menu> submenu { get; set; }
    }

    public class sys_sub1menu
    {
        public string text { get; set; }
        public string sref { get; set; }
    }
}
