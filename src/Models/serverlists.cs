/*
 * Describes a server and a script file tied to a company: file name and path, status, script name,
 * a query to execute and audit fields. All values, including created_date, are strings.
 */
namespace StoryboardAPI.Models
{
    public class serverlists : result
    {
        public string company_code { get; set; }
        public string server_gid { get; set; }
        public string server_name { get; set; }
        public string file_name { get; set; }
        public string created_by { get; set; }
        public string created_date { get; set; }
        public string file_path { get; set; }
        public string status { get; set; }
        public string script_name { get; set; }
        public string execute_query { get; set; }
        public string dbscriptmanagementdocument_gid { get; set; }
    }
}
