// Stand-in for FerryFS's website, which serves update.json and the installers: https://localhost:8443
// with the localhost certificate beside this file. GET /update.json returns manifest.json, read
// afresh, signed with UpdateSignature.Sign; an installer (.exe) beside it is served as it is. Run it
// from this folder. The signing key is made on the first start and kept in signing.key.
using System.Security.Cryptography.X509Certificates;
using ApfsWin;

if (!File.Exists("signing.key"))
{
    var (privateKey, publicKey) = UpdateSignature.NewKey();
    File.WriteAllLines("signing.key", [privateKey, publicKey]);
}
var key = File.ReadAllLines("signing.key");
Console.WriteLine("Build FerryFS with: -p:Website=https://localhost:8443 -p:UpdateKey=" + key[1]);

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(8443,
    l => l.UseHttps(X509Certificate2.CreateFromPemFile("localhost.crt", "localhost.key"))));
var app = builder.Build();
app.MapGet("/update.json", () => Results.Bytes(UpdateSignature.Sign(File.ReadAllBytes("manifest.json"), key[0]), "application/json"));
app.MapGet("/{name}", (string name) => name.EndsWith(".exe") && File.Exists(name)
    ? Results.File(Path.GetFullPath(name), "application/octet-stream") : Results.NotFound());
app.Run();
