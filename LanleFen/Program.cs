/*
 * Runs the installer from the console. The program reads the manifest public key from the PEM file
 * given as the first argument and builds a Descargador with an RSA verifier, the Authenticode
 * check and a "LanleFen" folder under the temp path. It awaits EjecutarAsync, with Ctrl+C wired to
 * cancellation, and then launches the verified file while its retention stream is still open. It
 * exits with 0 on launch, 1 on any failure or cancellation and 2 on bad usage.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using LanleFen.Core;

// El arranque en consola: baja y verifica el instalador con Descargador y lo lanza.
if (args.Length < 1)
{
    Console.Error.WriteLine("uso: LanleFen <clave-publica-del-manifiesto.pem> [api]");
    return 2;
}

using var clave = RSA.Create();
// The PEM must hold the publisher's public key; a missing file or malformed PEM throws here,
// before anything is downloaded.
clave.ImportFromPem(File.ReadAllText(args[0]));
using var handler = new HttpClientHandler();
var descargador = new Descargador(handler, new VerificadorEnvelope(clave), Autenticode.Verificar,
    Path.Combine(Path.GetTempPath(), "LanleFen"), args.Length > 1 ? args[1] : Descargador.ApiPorDefecto);
descargador.Progreso += (paso, bytes, total) => Console.WriteLine(paso + ": " + bytes + " de " + total + " bytes");

using var cts = new CancellationTokenSource();
// Setting e.Cancel keeps the process alive, so Ctrl+C only cancels the token, and the catch below
// can print its message and return 1.
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    cts.Cancel();
};

ResultadoInstalar resultado;
try
{
    resultado = await descargador.EjecutarAsync(cts.Token);
}
catch (OperationCanceledException)
{
    Console.WriteLine("Instalación cancelada.");
    return 1;
}

if (!resultado.Ok)
{
    Console.WriteLine(resultado.Mensaje);
    Console.WriteLine("Detalle: " + resultado.Detalle);
    return 1;
}

// The retained stream is disposed only when this block ends, after Lanzar has started the process,
// so the file stays locked against writers until the launch.
using (resultado.Retencion)
{
    // On failure Lanzar returns null and reports why through detalle and an optional Windows error
    // code.
    var proceso = Descargador.Lanzar(resultado.RutaVerificada, out string detalle, out int? codigo);
    if (proceso == null)
    {
        Console.WriteLine("No se pudo abrir el instalador: " + detalle + " (código de Windows " + codigo + ")");
        return 1;
    }
    Console.WriteLine("Instalador abierto: " + resultado.RutaVerificada + " (proceso " + proceso.Id + ")");
    return 0;
}
