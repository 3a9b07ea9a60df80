// Stand-in for the RenviRel signaling server: the SignalR hub at /remote that SignalRClient
// registers with, brokers session requests and answers through, and relays encrypted packets
// over. Everything lives in memory; run with --urls http://127.0.0.1:5080.
using RenviRel.Stubs.Signaling;

var builder = WebApplication.CreateBuilder(args);
// Relayed packets carry up to 128 KiB of payload in base64; SignalRClient's own record cap is 8 MiB.
builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 8 * 1024 * 1024);
var app = builder.Build();
app.MapHub<RemoteHub>("/remote");
app.Run();
