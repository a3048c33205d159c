/*
 * Looks up post offices near a coordinate through the Google Maps Places text search. Each result
 * becomes a postal code, a short area text and a rounded distance from the request point. Results
 * without a postal code are dropped, and each postal code is kept once, at its smallest distance,
 * in a list sorted nearest first. Any failure is written to an audit log and answered with an OK
 * status and an empty list.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
namespace StoryboardAPI.Controllers
{
    public partial class WosOnlineController : ApiController
    {
        #region Nearby pincodes
        public async Task<HttpResponseMessage> FetchNearbyPlacePincodes(NearbyPincodeRequest request)
        {
            try
            {
                string apiKey = ConfigurationManager.AppSettings["GoogleMapsApiKey"];
                // The app settings supply the base URL and the key, while the request supplies the
                // centre point and the radius.
                string url = ConfigurationManager.AppSettings["GoogleMapsBaseURL"] + "/maps/api/place/textsearch/json?query=post+office"
                    + string.Format("&location={0},{1}", request.latitude, request.longitude)
                    + string.Format("&radius={0}", request.radius)
                    + string.Format("&key={0}", apiKey);

                using (HttpClient client = new HttpClient())
                {
                    string json = await client.GetStringAsync(url);
                    dynamic data = JsonConvert.DeserializeObject(json);

                    if (data?.results == null)
                        return Request.CreateResponse(HttpStatusCode.OK, new List<NearbyPincodeResponse>());

                    // Postal codes that differ only in letter case count as one, and the closest
                    // place among them is kept.
                    List<NearbyPincodeResponse> result = ((IEnumerable<object>)data.results)
                        .Select<object, NearbyPincodeResponse>((dynamic place) =>
                        {
                            string address = place.formatted_address;
                            double lat = place.geometry.location.lat;
                            double lng = place.geometry.location.lng;

                            string country = GetCountryFromAddress(address);
                            string pincode = ExtractPostalCode(address, country);
                            // A null here marks a place with no postal code, and the Where below
                            // removes it before grouping.
                            if (string.IsNullOrEmpty(pincode))
                                return null;

                            double distance = CalculateDistance(request.latitude, request.longitude, lat, lng);
                            NearbyPincodeResponse item = new NearbyPincodeResponse();
                            item.pincode = pincode;
                            // The area is the address with the postal code and country text
                            // removed, trimmed first of spaces and then of commas.
                            item.area = address.Replace(pincode, "").Replace(country, "").Trim().Trim(',');
                            // Two decimals are kept, so a distance of 3.14159 becomes 3.14.
                            item.distanceKm = Math.Round(distance, 2);
                            return item;
                        })
                        .Where(x => x != null)
                        .GroupBy(x => x.pincode, StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.OrderBy(x => x.distanceKm).First())
                        .OrderBy(x => x.distanceKm)
                        .ToList();

                    return Request.CreateResponse(HttpStatusCode.OK, result);
                }
            }
            catch (Exception ex)
            {
                objcmnfunctions.LogForAudit("FetchNearbyPincodes LINQ Exception: " + ex, "/WhatsAppOrders/Error/FetchNearbyPincodes.txt");
                // A failure gets the same reply as a search with no results.
                return Request.CreateResponse(HttpStatusCode.OK, new List<NearbyPincodeResponse>());
            }
        }
        #endregion
    }
}
