// Test stand-in for the Bird (MessageBird) WhatsApp API (/bird): channel messages, contacts and
// media download, as called by the back end's WhatsApp code.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

static class Bird
{
    record Contact(string Id, string DisplayName, string Phone, string CreatedAt);

    static readonly List<Contact> contacts = new();

    public static void Map(WebApplication app)
    {
        // Any key after "AccessKey " passes this filter and the workspace in the path is not
        // checked, unlike the real API, which rejects keys it does not know.
        var ws = app.MapGroup("/bird/workspaces/{workspace}").AddEndpointFilter(async (ctx, next) =>
            Denied(ctx.HttpContext) ?? await next(ctx));

        ws.MapPost("/channels/{channel}/messages", (HttpContext c, string channel) =>
        {
            if (H.Json(c) is not JsonObject req) return Invalid("the request body is not valid JSON");
            if ((req["receiver"] as JsonObject)?["contacts"] is not JsonArray list || list.Count == 0) return Invalid("receiver.contacts is required");
            if (req["body"] is null && req["template"] is null) return Invalid("body or template is required");
            var receiver = (JsonObject)H.Copy(req["receiver"])!;
            foreach (var item in (JsonArray)receiver["contacts"]!)
            {
                if (item is not JsonObject rc) return Invalid("each receiver contact must be an object");
                var value = H.Str(rc["identifierValue"]);
                if (rc["id"] is null && value == "") return Invalid("receiver contact needs identifierValue or id");
                if (rc["id"] is null) rc["id"] = ByPhone(value, "").Id;
                rc["identifierKey"] ??= "phonenumber";
            }
            var now = DateTime.UtcNow.ToString("o");
            var resp = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["channelId"] = channel,
                ["sender"] = new JsonObject { ["connector"] = new JsonObject { ["id"] = channel } },
                ["receiver"] = receiver,
                ["body"] = H.Copy(req["body"]),
                ["template"] = H.Copy(req["template"]),
                ["status"] = "accepted",
                ["reason"] = "",
                ["direction"] = "outgoing",
                ["lastStatusAt"] = now,
                ["createdAt"] = now,
                ["updatedAt"] = now,
            };
            // The message is neither sent nor stored: its status stays accepted and no later
            // delivery status follows.
            return Results.Json(resp, statusCode: 202);
        });

        // An unknown id does not give 404 as the real API would; ById makes up a contact whose
        // phone number is derived from a hash of the id, and keeps it.
        ws.MapGet("/contacts/{id}", (string id) => Results.Json(Json(ById(id))));

        ws.MapPost("/contacts/search", (HttpContext c) =>
        {
            if (H.Json(c) is not JsonObject req) return Invalid("the request body is not valid JSON");
            var phone = H.Str((req["identifier"] as JsonObject)?["value"]);
            if (phone == "") return Invalid("identifier.value is required");
            return Results.Json(new { results = new[] { Json(ByPhone(phone, "")) } });
        });

        app.MapGet("/bird/media/{**path}", (HttpContext c, string path) =>
        {
            if (Denied(c) is { } denied) return denied;
            var name = path.Split('/').Last();
            if (Path.GetExtension(name) == "") name += ".png";
            if (!new FileExtensionContentTypeProvider().TryGetContentType(name, out var type)) type = "application/octet-stream";
            // The media is generated from the path name rather than fetched: an 8×8 PNG of one
            // colour for PNG names, otherwise a short text body under the guessed content type.
            var bytes = type == "image/png" ? Png(name) : Encoding.UTF8.GetBytes($"stand-in media file {name}\n");
            c.Response.Headers.ContentDisposition = $"inline; filename=\"{name}\"";
            return Results.Bytes(bytes, type);
        });
    }

    static IResult? Denied(HttpContext c) =>
        H.Header(c, "Authorization").StartsWith("AccessKey ", StringComparison.OrdinalIgnoreCase) &&
        H.Header(c, "Authorization").Length > "AccessKey ".Length
            ? null
            : H.Err(401, new { code = "Unauthorized", message = "a valid 'AccessKey <key>' Authorization header is required" });

    static IResult Invalid(string message) => H.Err(422, new { code = "InvalidPayload", message });

    static string Digits(string s) => new(s.Where(char.IsDigit).ToArray());

    static Contact ByPhone(string phone, string displayName)
    {
        lock (contacts)
        {
            var found = contacts.FirstOrDefault(x => Digits(x.Phone) == Digits(phone));
            if (found != null) return found;
            var made = new Contact(Guid.NewGuid().ToString(), displayName == "" ? phone : displayName, phone, DateTime.UtcNow.ToString("o"));
            contacts.Add(made);
            return made;
        }
    }

    static Contact ById(string id)
    {
        lock (contacts)
        {
            var found = contacts.FirstOrDefault(x => x.Id == id);
            if (found != null) return found;
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(id));
            var phone = "+919" + (BitConverter.ToUInt64(hash) % 1_000_000_000).ToString("D9");
            var made = new Contact(id, phone, phone, DateTime.UtcNow.ToString("o"));
            contacts.Add(made);
            return made;
        }
    }

    static object Json(Contact x) => new
    {
        id = x.Id,
        displayName = x.DisplayName,
        computedDisplayName = x.DisplayName,
        featuredIdentifiers = new[] { new { key = "phonenumber", value = x.Phone } },
        identifierCount = 1,
        createdAt = x.CreatedAt,
        updatedAt = x.CreatedAt,
    };

    static byte[] Png(string name)
    {
        var rgb = SHA256.HashData(Encoding.UTF8.GetBytes(name))[..3];
        const int size = 8;
        var raw = new MemoryStream();
        for (var y = 0; y < size; y++)
        {
            raw.WriteByte(0);
            for (var x = 0; x < size; x++) raw.Write(rgb);
        }
        var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true)) raw.WriteTo(z);
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(png, "IHDR", new byte[] { 0, 0, 0, size, 0, 0, 0, size, 8, 2, 0, 0, 0 });
        Chunk(png, "IDAT", packed.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var head = Encoding.ASCII.GetBytes(type);
        s.Write(BigEndian((uint)data.Length));
        s.Write(head);
        s.Write(data);
        s.Write(BigEndian(Crc(head.Concat(data))));
    }

    static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    static uint Crc(IEnumerable<byte> bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
