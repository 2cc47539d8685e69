// Stand-in de la API de la tienda y de su servidor de descargas, que no se pueden tener aquí: un
// HTTPS en 127.0.0.1 con certificado propio que firma el manifiesto con una clave que crea al
// arrancar y sirve el archivo dado como POSSetup.exe, con Range.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

if (args.Length < 4)
{
    Console.Error.WriteLine("uso: TiendaApi <archivo> <version> <firmante> <carpeta-de-claves> [puerto]");
    return 2;
}
string archivo = Path.GetFullPath(args[0]), version = args[1], firmante = args[2], carpeta = args[3];
int puerto = args.Length > 4 ? int.Parse(args[4]) : 5443;

Directory.CreateDirectory(carpeta);
using var clave = RSA.Create(2048);
File.WriteAllText(Path.Combine(carpeta, "manifiesto.pem"), clave.ExportSubjectPublicKeyInfoPem());

using var claveTls = RSA.Create(2048);
var pedido = new CertificateRequest("CN=127.0.0.1", claveTls, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var nombres = new SubjectAlternativeNameBuilder();
nombres.AddIpAddress(IPAddress.Loopback);
pedido.CertificateExtensions.Add(nombres.Build());
using var tls = pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
File.WriteAllText(Path.Combine(carpeta, "tls.pem"), tls.ExportCertificatePem());

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, puerto, o => o.UseHttps(tls)));
var app = builder.Build();

// El manifiesto se arma del archivo en cada pedido: sha256 y bytes son los que hay en disco.
app.MapPost("/api-op/descarga/instalador", () =>
{
    byte[] sha;
    using (var fs = File.OpenRead(archivo)) sha = SHA256.HashData(fs);
    byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new
    {
        version,
        sha256 = Convert.ToHexStringLower(sha),
        bytes = new FileInfo(archivo).Length,
        firmante,
    });
    string manifest = JsonSerializer.Serialize(new
    {
        payload = Convert.ToBase64String(payload),
        signature = Convert.ToBase64String(clave.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
    });
    return Results.Json(new { ok = true, manifest, url = $"https://127.0.0.1:{puerto}/POSSetup.exe", release = version });
});
app.MapGet("/POSSetup.exe", () => Results.File(archivo, "application/octet-stream", enableRangeProcessing: true));

app.Run();
return 0;
