// Stands in for the Android phone and its companion app: LAN with the pairing deeplink, or P2P with
// the backend and signaling URLs and an account; each line on stdin, "type {json}", goes to the PC.
using SolbeZa.StubPhone;

await using var phone = new Phone();
Console.CancelKeyPress += (_, _) => phone.DisposeAsync();
if (args is ["--p2p", var api, var signaling, var email, var password])
    await phone.ConnectP2PAsync(api, signaling, email, password);
else if (args is [var deeplink])
    await phone.ConnectLanAsync(deeplink);
else
{
    Console.Error.WriteLine("usage: \"solbeza://<ip>?mainPort=…&key=…\" | --p2p <apiBaseUrl> <signalingBaseUrl> <email> <password>");
    return 2;
}
Console.WriteLine($"[Phone] {phone.AndroidId} connected; files in {phone.FilesRoot}");
while (Console.ReadLine() is { } line)
    if (line.Trim().Length > 0)
        try { await phone.SendLineAsync(line); }
        catch (Exception e) { Console.WriteLine($"[Phone] {e.Message}"); }
await Task.Delay(Timeout.Infinite);
return 0;
