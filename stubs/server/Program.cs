// Stand-in for the backend REST API and signaling server: runs StubServer on a loopback URL.
namespace SolbeZa.StubServer;

static class Program
{
    static async Task Main(string[] args)
    {
        var app = StubServer.Build(args.FirstOrDefault() ?? "http://127.0.0.1:8700");
        await app.StartAsync();
        foreach (var url in app.Urls)
            Console.WriteLine($"[StubServer] apiBaseUrl={url}/api signalingBaseUrl=ws{url[4..]}");
        await app.WaitForShutdownAsync();
    }
}
