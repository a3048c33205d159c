// Test stand-in for the Google Maps web services (/google): geocoding, distance matrix and place
// search, answered from the demo places in places.json.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

record Place(string name, string area, string city, string state, string postal_code, double lat, double lng, string formatted_address);

static class Places
{
    public static readonly List<Place> All =
        JsonSerializer.Deserialize<List<Place>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "places.json")))!;

    static string Norm(string s) => Regex.Replace(s.Replace("\\", "").Replace(".", "").ToLowerInvariant(), @"\s+", " ").Trim();

    static string[] CityNames(string city) =>
        city == "Bengaluru" ? new[] { "bengaluru", "bangalore" } : city == "Chennai" ? new[] { "chennai", "madras" } : new[] { Norm(city) };

    public static Place? Find(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = Norm(text);
        var pins = Regex.Matches(t, @"(?<!\d)\d{6}(?!\d)").Select(m => m.Value).ToHashSet();
        return All.FirstOrDefault(p => pins.Contains(p.postal_code))
            ?? All.FirstOrDefault(p => t.Contains(Norm(p.name)))
            ?? All.FirstOrDefault(p => t.Contains(Norm(p.area)))
            ?? All.FirstOrDefault(p => CityNames(p.city).Any(t.Contains));
    }

    public static Place Nearest(double lat, double lng) => All.MinBy(p => Km(lat, lng, p.lat, p.lng))!;

    public static (double lat, double lng)? LatLng(string? s)
    {
        var parts = (s ?? "").Split(',');
        return parts.Length == 2
            && double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lng)
            ? (lat, lng) : null;
    }

    public static double Km(double lat1, double lng1, double lat2, double lng2)
    {
        double Rad(double d) => d * Math.PI / 180;
        var a = Math.Pow(Math.Sin(Rad(lat2 - lat1) / 2), 2)
              + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(Rad(lng2 - lng1) / 2), 2);
        return 6371 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    public static double Km(Place a, Place b) => Km(a.lat, a.lng, b.lat, b.lng);
}

static class Google
{
    public static void Map(WebApplication app)
    {
        // Any non-blank key passes this filter; Google rejects keys that are not valid.
        var g = app.MapGroup("/google/maps/api").AddEndpointFilter(async (ctx, next) =>
            string.IsNullOrWhiteSpace(ctx.HttpContext.Request.Query["key"])
                ? Results.Json(new { error_message = "You must use an API key to authenticate each request to Google Maps Platform APIs.", results = Array.Empty<object>(), status = "REQUEST_DENIED" })
                : await next(ctx));

        g.MapGet("/geocode/json", (HttpContext c) =>
        {
            var q = c.Request.Query;
            Place? p;
            if (!string.IsNullOrWhiteSpace(q["latlng"]))
            {
                if (Places.LatLng(q["latlng"]) is not { } ll) return Status("INVALID_REQUEST");
                // A reverse lookup answers the nearest demo place however far away it is, so it
                // never gives ZERO_RESULTS.
                p = Places.Nearest(ll.lat, ll.lng);
            }
            else if (!string.IsNullOrWhiteSpace(q["address"])) p = Places.Find(q["address"]);
            else return Status("INVALID_REQUEST");
            // At most one result comes back, where Google may list several candidates.
            return p is null ? Status("ZERO_RESULTS") : Results.Json(new { results = new[] { Geocoded(p) }, status = "OK" });
        });

        g.MapGet("/distancematrix/json", (HttpContext c) =>
        {
            var origins = Locate(c.Request.Query["origins"]);
            var dests = Locate(c.Request.Query["destinations"]);
            if (origins.Length == 0 || dests.Length == 0) return Status("INVALID_REQUEST");
            return Results.Json(new
            {
                destination_addresses = dests.Select(d => d?.address ?? ""),
                origin_addresses = origins.Select(o => o?.address ?? ""),
                rows = origins.Select(o => new { elements = dests.Select(d => Element(o, d)) }),
                status = "OK",
            });
        });

        g.MapGet("/place/textsearch/json", (HttpContext c) =>
        {
            var query = c.Request.Query["query"].ToString();
            if (string.IsNullOrWhiteSpace(query)) return Status("INVALID_REQUEST");
            return Search(c, query);
        });
    }

    static IResult Status(string status) => Results.Json(new { results = Array.Empty<object>(), status });

    /// <summary>
    /// Place ids are derived from a hash of the name and mean nothing to Google's own services.
    /// </summary>
    static string PlaceId(Place p) => "ChIJ" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(p.name)))[..23];

    static object Geocoded(Place p) => new
    {
        address_components = new object[]
        {
            new { long_name = p.area, short_name = p.area, types = new[] { "sublocality_level_1", "sublocality", "political" } },
            new { long_name = p.city, short_name = p.city, types = new[] { "locality", "political" } },
            new { long_name = p.state, short_name = p.state, types = new[] { "administrative_area_level_1", "political" } },
            new { long_name = "India", short_name = "IN", types = new[] { "country", "political" } },
            new { long_name = p.postal_code, short_name = p.postal_code, types = new[] { "postal_code" } },
        },
        formatted_address = p.formatted_address,
        geometry = new { location = new { p.lat, p.lng }, location_type = "ROOFTOP" },
        partial_match = false,
        place_id = PlaceId(p),
        types = new[] { "street_address" },
    };

    static (double lat, double lng, string address)?[] Locate(string? list) =>
        (list ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => Places.LatLng(s) is { } ll
                ? (ll.lat, ll.lng, Places.Nearest(ll.lat, ll.lng).formatted_address)
                : Places.Find(s) is { } p ? (p.lat, p.lng, p.formatted_address) : ((double, double, string)?)null)
            .ToArray();

    static object Element((double lat, double lng, string address)? o, (double lat, double lng, string address)? d)
    {
        if (o is not { } a || d is not { } b) return new { status = "NOT_FOUND" };
        var km = Places.Km(a.lat, a.lng, b.lat, b.lng);
        // Distance is the straight line and time assumes 25 km/h, where Google routes by road and
        // traffic; e.g. 10 km gives 1440 s, shown as "24 mins".
        var seconds = (long)Math.Round(km / 25 * 3600);
        return new
        {
            distance = new { text = km < 1 ? $"{Math.Round(km * 1000)} m" : $"{km.ToString("0.0", CultureInfo.InvariantCulture)} km", value = (long)Math.Round(km * 1000) },
            duration = new { text = $"{Math.Max(1, Math.Round(seconds / 60.0))} mins", value = seconds },
            status = "OK",
        };
    }

    static IResult Search(HttpContext c, string text)
    {
        var words = Regex.Split(text.ToLowerInvariant(), @"[\s+,]+").Where(w => w != "").ToArray();
        var at = Places.LatLng(c.Request.Query["location"]);
        double.TryParse(c.Request.Query["radius"], NumberStyles.Float, CultureInfo.InvariantCulture, out var radius);
        // Every query word must appear in the name or formatted address, so a misspelt word gives
        // ZERO_RESULTS rather than a fuzzy match.
        var hits = Places.All
            .Where(p => words.All(w => (p.name + " " + p.formatted_address).ToLowerInvariant().Contains(w)))
            .Select(p => (p, m: at is { } l ? Places.Km(l.lat, l.lng, p.lat, p.lng) * 1000 : 0))
            .Where(x => at is null || radius <= 0 || x.m <= radius)
            .OrderBy(x => x.m)
            .Select(x => new { name = x.p.name, formatted_address = x.p.formatted_address, geometry = new { location = new { x.p.lat, x.p.lng } }, place_id = PlaceId(x.p), types = new[] { "point_of_interest", "establishment" } })
            .ToArray();
        return Results.Json(new { html_attributions = Array.Empty<object>(), results = hits, status = hits.Length > 0 ? "OK" : "ZERO_RESULTS" });
    }
}
