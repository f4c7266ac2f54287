// Stand-in OpenTelemetry collector: no real collector can be had here. It listens on 127.0.0.1
// (port from the first argument, 4317 by default) for OTLP logs over gRPC, HTTP/2 without TLS,
// prints each exported log record's text and the resource's attributes (service.name among them),
// and answers with an empty message and grpc-status 0. Nothing is stored or forwarded.
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Server.Kestrel.Core;

var port = args.Length > 0 ? int.Parse(args[0]) : 4317;
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.Protocols = HttpProtocols.Http2));
var app = builder.Build();

app.MapPost("/opentelemetry.proto.collector.logs.v1.LogsService/Export", async context =>
{
    using var body = new MemoryStream();
    await context.Request.Body.CopyToAsync(body);
    // A gRPC frame: one compression flag byte and a four-byte length before the message.
    var request = new Slice(body.ToArray(), 5, (int)body.Length - 5);
    foreach (var resourceLogs in request.Fields(1))
    {
        foreach (var attribute in resourceLogs.Fields(1).SelectMany(resource => resource.Fields(1)))
            Console.WriteLine($"resource {attribute.Text(1)} = {attribute.Fields(2).FirstOrDefault().Text(1)}");
        foreach (var record in resourceLogs.Fields(2).SelectMany(scopeLogs => scopeLogs.Fields(2)))
            Console.WriteLine($"log [{record.Text(3)}] {record.Fields(5).FirstOrDefault().Text(1)}");
    }
    context.Response.ContentType = "application/grpc";
    context.Response.AppendTrailer("grpc-status", "0");
    await context.Response.Body.WriteAsync(new byte[5]);
});

app.Start();
Console.WriteLine($"OTLP stand-in collector listening on http://127.0.0.1:{port}");
app.WaitForShutdown();

/// <summary>
/// A protobuf message inside a byte array; walks the wire format for length-delimited fields.
/// </summary>
internal readonly record struct Slice(byte[] Bytes, int Start, int Length)
{
    public IEnumerable<Slice> Fields(int number)
    {
        var position = Start;
        while (position < Start + Length)
        {
            var key = Varint(ref position);
            var wireType = (int)(key & 7);
            var length = wireType switch { 0 => 0, 1 => 8, 2 => (int)Varint(ref position), 5 => 4, _ => throw new InvalidDataException($"wire type {wireType}") };
            if (wireType == 0) Varint(ref position);
            if (wireType == 2 && (int)(key >> 3) == number) yield return new Slice(Bytes, position, length);
            position += length;
        }
    }

    public string Text(int number) => Bytes is null ? "" : string.Join("", Fields(number).Select(f => Encoding.UTF8.GetString(f.Bytes, f.Start, f.Length)));

    private ulong Varint(ref int position)
    {
        ulong value = 0;
        for (var shift = 0; ; shift += 7)
        {
            var b = Bytes[position++];
            value |= (ulong)(b & 0x7f) << shift;
            if (b < 0x80) return value;
        }
    }
}
