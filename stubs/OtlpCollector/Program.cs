// Stand-in for an OpenTelemetry collector, which can't be had here. It listens on cleartext HTTP/2
// (the form gRPC takes for http:// endpoints) at --urls, default http://127.0.0.1:4317, takes the
// OTLP/gRPC Export calls of logs, traces and metrics, prints one line a request (the signal, the
// Authorization header and the strings the protobuf message holds) and answers gRPC status OK.
using System.Text;
using Microsoft.AspNetCore.Server.Kestrel.Core;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:4317");
builder.WebHost.ConfigureKestrel(k => k.ConfigureEndpointDefaults(e => e.Protocols = HttpProtocols.Http2));
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

app.MapPost("/opentelemetry.proto.collector.{signal}.v1.{service}/Export", async (string signal, HttpContext context) =>
{
    using var body = new MemoryStream();
    await context.Request.Body.CopyToAsync(body);
    var buffer = body.ToArray();

    // Each gRPC frame: a compression flag, a big-endian length, then the protobuf message.
    var found = new List<string>();
    for (var pos = 0; pos + 5 <= buffer.Length;)
    {
        var length = (buffer[pos + 1] << 24) | (buffer[pos + 2] << 16) | (buffer[pos + 3] << 8) | buffer[pos + 4];
        Protobuf.AddField(buffer, pos + 5, Math.Min(buffer.Length, pos + 5 + length), found);
        pos += 5 + length;
    }

    Console.WriteLine($"{signal} authorization={context.Request.Headers.Authorization} strings: {string.Join(" | ", found)}");

    context.Response.ContentType = "application/grpc";
    context.Response.AppendTrailer("grpc-status", "0");
    await context.Response.Body.WriteAsync(new byte[5]);
});

app.Run();

/// <summary>
/// Walks the protobuf wire format without a schema: a length-delimited field is taken as text when
/// it is UTF-8 with no control characters, else as a nested message when it parses as one.
/// </summary>
internal static class Protobuf
{
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    public static void AddField(byte[] buffer, int start, int end, List<string> found)
    {
        string? text = null;
        try
        {
            text = StrictUtf8.GetString(buffer, start, end - start);
        }
        catch (DecoderFallbackException)
        {
        }

        if (text != null && !text.Any(char.IsControl))
        {
            if (text.Length > 0) found.Add(text);
            return;
        }

        var inner = new List<string>();
        if (Walk(buffer, start, end, inner))
            found.AddRange(inner);
        else if (text != null)
            found.Add(text);
    }

    private static bool Walk(byte[] buffer, int pos, int end, List<string> found)
    {
        while (pos < end)
        {
            if (!ReadVarint(buffer, ref pos, end, out var tag) || tag >> 3 == 0)
                return false;

            switch (tag & 7)
            {
                case 0:
                    if (!ReadVarint(buffer, ref pos, end, out _)) return false;
                    break;
                case 1:
                    pos += 8;
                    break;
                case 5:
                    pos += 4;
                    break;
                case 2:
                    if (!ReadVarint(buffer, ref pos, end, out var length) || length > (ulong)(end - pos))
                        return false;
                    AddField(buffer, pos, pos + (int)length, found);
                    pos += (int)length;
                    break;
                default:
                    return false;
            }
        }

        return pos == end;
    }

    private static bool ReadVarint(byte[] buffer, ref int pos, int end, out ulong value)
    {
        value = 0;
        for (var shift = 0; shift < 64 && pos < end; shift += 7)
        {
            var b = buffer[pos++];
            value |= (ulong)(b & 0x7f) << shift;
            if (b < 0x80) return true;
        }

        return false;
    }
}
