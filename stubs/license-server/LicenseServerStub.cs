// Stand-in of the licence server that LicenseClient signs in to: the real server can't be had here.
// It always refuses: api/stations/signin answers 403 Forbidden, every other path 404 Not Found.
// It listens on 127.0.0.1 on a free port and is compiled into the test project only.
using System.Net;
using System.Net.Sockets;

namespace PrineNia.Stubs;

public sealed class LicenseServerStub : IDisposable
{
    private readonly HttpListener listener = new();

    public Uri Address { get; }

    public LicenseServerStub()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(Address.ToString());
        listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            context.Response.StatusCode = context.Request.Url?.AbsolutePath == "/api/stations/signin"
                ? (int)HttpStatusCode.Forbidden
                : (int)HttpStatusCode.NotFound;
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
