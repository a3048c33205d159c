using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace StoryboardAPI
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.MessageHandlers.Add(new UnderscoreHeadersHandler());
            config.Routes.MapHttpRoute(
                name: "Token",
                routeTemplate: "token",
                defaults: new { controller = "Token" }
            );
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }

        /// <summary>
        /// Behind FastCGI a header such as c_code reaches the site as C-Code (CGI variables turn both '_' and '-'
        /// into '_'); the controllers read the underscore names, so each hyphenated header is also given under them.
        /// </summary>
        private class UnderscoreHeadersHandler : DelegatingHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                foreach (var header in request.Headers.Where(h => h.Key.Contains('-')).ToList())
                {
                    string name = header.Key.Replace('-', '_');
                    if (!request.Headers.Contains(name))
                        request.Headers.TryAddWithoutValidation(name, header.Value);
                }
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
