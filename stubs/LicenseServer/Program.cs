// STAND-IN for the licence server, which is the vendor's and cannot be had here. It listens on
// 127.0.0.1 at the port given on the command line (default 5080) and answers every activation,
// refresh and deactivation with a refusal and its message. It never grants a licence.
using System.Net;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"License server stand-in listening on http://127.0.0.1:{port}/");

while (true)
{
    var context = await listener.GetContextAsync();
    var message = context.Request.Url!.AbsolutePath switch
    {
        "/api/activate" => "Activation refused: this license server stand-in grants no licenses.",
        "/api/refresh" => "Refresh refused: this license server stand-in knows no active licenses.",
        "/api/deactivate" => "Deactivation refused: this license server stand-in holds no seats.",
        _ => null,
    };
    context.Response.StatusCode = message is null ? 404 : 403;
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new { success = false, message = message ?? "Unknown request." }));
    context.Response.Close();
}
