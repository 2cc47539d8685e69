/*
 * Downloads and checks an installer in the steps below, then starts it. It first checks free disk
 * space. It then asks the API for a signed manifest and an https download URL. The file goes into
 * a `.parcial` file inside a folder named after the manifest's version, and a cut download resumes
 * with an HTTP Range request. Once the size, SHA-256 and Authenticode signer all match the
 * manifest, the file is renamed and checked again, and the result keeps it open. Network cuts
 * re-query the API and retry up to `MaxIntentos` times. Every failure is logged through `Bitacora`
 * and returned as a `ResultadoInstalar`; only user cancellation is thrown. Callers run
 * `EjecutarAsync` first and then pass its `RutaVerificada` to `Lanzar`.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LanleFen.Core
{
    /// <summary>
    /// El flujo completo del instalador, sin Windows Forms: pide el manifiesto a la API, baja el
    /// POSSetup.exe, verifica (firma del sobre, SHA-256, tamaño y Authenticode) y después lo lanza.
    /// </summary>
    public sealed class Descargador
    {
        /// <summary>Producción.</summary>
        public const string ApiPorDefecto = "https://tienda.example/api-op";

        /// <summary>600 MB libres como mínimo para la descarga.</summary>
        public const long EspacioMinimo = 600L * 1024 * 1024;

        /// <summary>
        /// Final name of the verified installer inside the version folder; the partial and marker
        /// names are built from it.
        /// </summary>
        private const string NombreArchivo = "POSSetup.exe";
        /// <summary>
        /// The download is written to `POSSetup.exe.parcial` and renamed only after the hash
        /// matches, so an existing `POSSetup.exe` is always the product of a completed rename.
        /// </summary>
        private const string SufijoParcial = ".parcial";

        /// <summary>Guarda el SHA-256 del release en curso; se conserva junto con el .parcial.</summary>
        private const string SufijoShaParcial = ".parcial.sha256";

        /// <summary>Tope del cuerpo de la respuesta de la API.</summary>
        internal const int MaxCuerpoApi = 64 * 1024;

        /// <summary>Intentos de descarga ante cortes de red.</summary>
        internal const int MaxIntentos = 3;

        /// <summary>
        /// 80 KB, used for the file stream buffer, the network read buffer and the buffer that
        /// re-hashes bytes already on disk.
        /// </summary>
        private const int Buffer = 80 * 1024;

        /// <summary>Cada cuánto se reporta progreso de bytes.</summary>
        private const long CadaProgreso = 256 * 1024;

        /// <summary>
        /// Built over the injected handler with `disposeHandler: false`, so the caller keeps
        /// ownership of the handler.
        /// </summary>
        private readonly HttpClient _http;
        private readonly VerificadorEnvelope _verificador;
        /// <summary>
        /// Takes the file path and the signer name from the manifest and returns a verdict; only
        /// `Valido` lets verification pass.
        /// </summary>
        private readonly Func<string, string, Autenticode.Veredicto> _autenticode;
        /// <summary>
        /// Returns free bytes for a path, or -1 when unknown; a negative value skips the space
        /// check instead of failing.
        /// </summary>
        private readonly Func<string, long> _espacioLibre;
        /// <summary>
        /// Absolute root folder; each release lives in a subfolder named after its manifest
        /// version, and other subfolders are deleted on each run.
        /// </summary>
        private readonly string _carpeta;
        private readonly string _api;
        /// <summary>
        /// Log writer rooted in the same folder; every failure detail passes through
        /// `Bitacora.Sanear` before it is written here.
        /// </summary>
        private readonly Bitacora _log;

        /// <summary>Fase, bytes hasta ahora, total esperado. Lo consume la ventana.</summary>
        public event Action<Paso, long, long> Progreso;

        /// <summary>
        /// Tiempo máximo sin datos en una lectura de la red antes de cortarla.
        /// </summary>
        internal TimeSpan Inactividad { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>
        /// <paramref name="handler"/> es el manejador HTTP que usa el cliente; no se libera aquí.
        /// <paramref name="verificarAutenticode"/> comprueba la firma del archivo contra el firmante esperado.
        /// <paramref name="espacioLibre"/> devuelve los bytes libres del volumen de la ruta, o
        /// <c>-1</c> si no se puede medir; se omite el chequeo de espacio en vez de fallar por eso.
        /// </summary>
        public Descargador(HttpMessageHandler handler, VerificadorEnvelope verificador,
            Func<string, string, Autenticode.Veredicto> verificarAutenticode, string carpetaTemp,
            string apiBase = ApiPorDefecto, Func<string, long> espacioLibre = null)
        {
            // The handler is checked but not stored; it is only handed to the `HttpClient` below.
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            _verificador = verificador ?? throw new ArgumentNullException(nameof(verificador));
            _autenticode = verificarAutenticode ?? throw new ArgumentNullException(nameof(verificarAutenticode));
            if (string.IsNullOrEmpty(carpetaTemp)) throw new ArgumentException("Carpeta temporal vacia.", nameof(carpetaTemp));
            if (string.IsNullOrEmpty(apiBase)) throw new ArgumentException("apiBase vacio.", nameof(apiBase));

            // An absolute path is resolved once, so relative input does not depend on the current
            // directory changing later.
            _carpeta = Path.GetFullPath(carpetaTemp);
            // Trailing slashes are removed because endpoint paths are appended with a leading '/';
            // a base ending in "/api/" becomes "/api" + "/descarga/instalador" rather than
            // "//descarga".
            _api = apiBase.TrimEnd('/');
            _espacioLibre = espacioLibre ?? EspacioLibreDelVolumen;
            _log = new Bitacora(_carpeta);
            // The 60 s client timeout covers `SendAsync`; body reads are bounded separately, per
            // read, by `Inactividad` in `LeerVigiladoAsync`.
            _http = new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(60) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("LanleFen/1.0");
        }

        /// <summary>
        /// Red de último recurso: lo que escapa a <see cref="EjecutarInternoAsync"/> se devuelve
        /// como error local; la cancelación pedida por el usuario se propaga.
        /// </summary>
        public async Task<ResultadoInstalar> EjecutarAsync(CancellationToken ct)
        {
            // Anything thrown by the inner flow that is not a user cancellation becomes an
            // `ErrorLocal` result, so the UI receives a result rather than an exception.
            try
            {
                return await EjecutarInternoAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The filter passes only cancellations that match the caller's token. An
                // `OperationCanceledException` from somewhere else, with the token not cancelled,
                // falls through to the generic handler.
                throw;
            }
            catch (Exception e)
            {
                return Fallar(FalloInstalar.ErrorLocal,
                    "No pudimos guardar el instalador en esta computadora. Cierra otros programas y vuelve a intentar.",
                    "error inesperado: " + Mensaje(e));
            }
        }

        /// <summary>
        /// Holds the whole flow: space check, then a loop of query, prepare partial, download,
        /// compare and rename. Only transport failures go around the loop again; every other
        /// outcome returns.
        /// </summary>
        private async Task<ResultadoInstalar> EjecutarInternoAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Created before anything else, because the log, the space measurement and the version
            // folders all live under it.
            Directory.CreateDirectory(_carpeta);
            _log.Escribir("inicio api=" + HostDe(_api));

            // With a custom `espacioLibre` returning, say, 500 MB, the check fails with
            // `DiscoInsuficiente`. A result of -1, as for a network share root, only logs a note
            // and continues.
            long libre = _espacioLibre(_carpeta);
            if (libre < 0) _log.Escribir("no se pudo medir el espacio libre; se sigue sin el chequeo");
            if (libre >= 0 && libre < EspacioMinimo)
                return Fallar(FalloInstalar.DiscoInsuficiente,
                    "No hay espacio suficiente en el disco (se necesitan unos 600 MB libres).",
                    "espacio libre " + libre / 1048576 + " MB < " + EspacioMinimo / 1048576 + " MB");

            // No exit condition in the header: each iteration returns, except transport cuts,
            // which `continue` until `intento` reaches `MaxIntentos` (3). The third cut returns
            // `SinConexion`.
            for (int intento = 1; ; intento++)
            {
                ct.ThrowIfCancellationRequested();
                Reportar(Paso.Consultando, 0, 0);
                // Each attempt asks the API again, so a retry works with a fresh manifest and URL
                // rather than reusing the first answer.
                var consulta = await ConsultarAsync(ct).ConfigureAwait(false);
                if (consulta.Fallo != null) return consulta.Fallo;

                var m = consulta.Manifiesto;
                // The version string from the verified manifest becomes a folder name under
                // `_carpeta`.
                string carpetaVersion = Path.Combine(_carpeta, m.Version);
                Directory.CreateDirectory(carpetaVersion);
                // Runs before the existing-file check, so partials and installers from any other
                // version are removed even when this run ends early.
                BorrarOtrasVersiones(m.Version);

                string final = Path.Combine(carpetaVersion, NombreArchivo);
                string parcial = final + SufijoParcial;

                // Un intento previo ya dejó el instalador: si verifica, se devuelve sin bajarlo de nuevo.
                if (File.Exists(final))
                {
                    // Three outcomes. On success the verified result is returned. A failure that
                    // is not about content, such as an Authenticode verdict, is returned as final.
                    // A content failure (unreadable, wrong size, wrong hash) falls through to a
                    // fresh download.
                    var previo = VerificarFinal(final, m, out bool contenidoInvalido);
                    if (previo.Ok || !contenidoInvalido) return previo;
                    _log.Escribir("el instalador previo no calza; se descarga de nuevo");
                }

                // Must come before `DescargarAsync`: it deletes a partial whose marker names
                // another SHA-256, so resume never appends bytes from a different release.
                PrepararParcial(parcial, m.Sha256);

                Descarga descarga;
                try
                {
                    // The catch order matters. Cancellation is checked first, so a stream closed
                    // by the watchdog after the user cancelled is not counted as a cut. Disk-full
                    // is checked before the generic IO handler because both are `IOException`.
                    // Transport is checked before local IO because socket failures can arrive as
                    // an `IOException`.
                    descarga = await DescargarAsync(consulta.Url, parcial, m, ct).ConfigureAwait(false);
                }
                catch (Exception e) when (ct.IsCancellationRequested && (e is OperationCanceledException || EsTransporte(e)))
                {
                    // El propio vigilante, o un corte que ya venía, se ve igual del otro lado de la red.
                    _log.Escribir("cancelado por el usuario");
                    // A fresh exception tied to the caller's token lets the filter in
                    // `EjecutarAsync` recognise it and rethrow.
                    throw new OperationCanceledException(ct);
                }
                catch (Exception e) when (EsDiscoLleno(e))
                {
                    return Fallar(FalloInstalar.DiscoInsuficiente,
                        "No hay espacio suficiente en el disco (se necesitan unos 600 MB libres).",
                        "disco lleno: " + Mensaje(e));
                }
                catch (Exception e) when (EsTransporte(e))
                {
                    // The partial and its marker are left in place, so the next attempt can resume
                    // with a Range request from the bytes already written.
                    _log.Escribir("corte en intento " + intento + "/" + MaxIntentos + ": " + Mensaje(e));
                    if (intento >= MaxIntentos)
                        return Fallar(FalloInstalar.SinConexion,
                            "No pudimos conectarnos. Revisa tu conexión a internet y vuelve a intentar.",
                            "descarga cortada " + MaxIntentos + " veces: " + Mensaje(e));
                    continue;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    return Fallar(FalloInstalar.ErrorLocal,
                        "No pudimos guardar el instalador en esta computadora. Cierra otros programas y vuelve a intentar.",
                        "error local al guardar: " + Mensaje(e));
                }

                // A rejection means the server contradicted the manifest (size or non-https
                // redirect). The partial and its marker are both removed so the next run starts
                // from zero.
                if (descarga.Rechazo != null)
                {
                    BorrarParcial(parcial);
                    return Fallar(FalloInstalar.VerificacionFallida,
                        "La descarga no pasó la verificación de seguridad. Vuelve a intentar; si se repite, escríbenos a soporte@tienda.example.",
                        descarga.Rechazo);
                }
                // The comparison is ordinal, so the hex casing produced by `Hash.Hex` must match
                // the casing in the manifest. Any difference counts as a mismatch and discards the
                // partial.
                if (!string.Equals(descarga.Sha256, m.Sha256, StringComparison.Ordinal))
                {
                    BorrarParcial(parcial);
                    return Fallar(FalloInstalar.VerificacionFallida,
                        "La descarga no pasó la verificación de seguridad. Vuelve a intentar; si se repite, escríbenos a soporte@tienda.example.",
                        "sha256 no calza: esperado " + m.Sha256 + ", descargado " + descarga.Sha256);
                }

                try
                {
                    // A previous installer that failed its content check may still be here;
                    // `File.Move` would fail onto an existing target, so it is deleted first.
                    if (File.Exists(final)) File.Delete(final);
                    File.Move(parcial, final);
                    // The marker belongs to the partial only; once the partial becomes the final
                    // file it is no longer needed.
                    BorrarSeguro(ShaParcialDe(parcial));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // If the rename failed, the partial is discarded together with its marker, so
                    // no half-moved state is reused.
                    BorrarParcial(parcial);
                    return Fallar(FalloInstalar.ErrorLocal,
                        "No pudimos guardar el instalador en esta computadora. Cierra otros programas y vuelve a intentar.",
                        "no se pudo renombrar el .parcial: " + Mensaje(e));
                }

                // The renamed file is opened and checked again from disk.
                return VerificarFinal(final, m, out _);
            }
        }

        /// <summary>
        /// El paso final: abrir el <c>POSSetup.exe</c> que ya verificó <see cref="EjecutarAsync"/>,
        /// con <c>UseShellExecute = true</c>.
        /// </summary>
        public static Process Lanzar(string rutaVerificada)
            => Lanzar(rutaVerificada, out _);

        /// <summary>
        /// Keeps only the sanitized detail text and drops the Windows error code from the full
        /// overload.
        /// </summary>
        public static Process Lanzar(string rutaVerificada, out string detalle)
            => Lanzar(rutaVerificada, out detalle, out _);

        /// <summary>
        /// Igual, pero devuelve el código de Windows cuando <c>Process.Start</c> lance un
        /// <see cref="Win32Exception"/> (el valor no se expone si no fue ése).
        /// </summary>
        public static Process Lanzar(string rutaVerificada, out string detalle, out int? codigoWindows)
        {
            // Both outputs get a value before anything can throw, so every path returns with them
            // set.
            detalle = "";
            codigoWindows = null;
            try
            {
                // Shell execution lets Windows handle the start of the executable, and the working
                // directory becomes the installer's own folder. When `GetDirectoryName` returns
                // null, as for a root path, an empty string leaves the default in place.
                var psi = new ProcessStartInfo(rutaVerificada)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(rutaVerificada) ?? "",
                };
                // `Process.Start` can return null without throwing, so that case gets its own
                // detail text and the null is returned to the caller.
                var proc = Process.Start(psi);
                if (proc == null) detalle = "Process.Start no devolvio proceso";
                return proc;
            }
            catch (Exception e)
            {
                // Only a `Win32Exception` fills `codigoWindows`; other exception types leave it
                // null and record their type name and message.
                if (e is Win32Exception w)
                {
                    codigoWindows = w.NativeErrorCode;
                    detalle = "Win32Exception NativeErrorCode=" + w.NativeErrorCode + ": " + w.Message;
                }
                else detalle = e.GetType().Name + ": " + e.Message;
                // The detail is sanitized the same way as log entries before it leaves this
                // method.
                detalle = Bitacora.Sanear(detalle);
                return null;
            }
        }

        /// <summary>
        /// Result of one API query: either `Manifiesto` and `Url` are set, or only `Fallo` is.
        /// Callers check `Fallo` first.
        /// </summary>
        private sealed class Consulta
        {
            public Manifiesto Manifiesto;
            public Uri Url;
            public ResultadoInstalar Fallo;
        }

        /// <summary>
        /// Sends a POST with a fixed JSON body and maps status codes to failure kinds. It reads a
        /// body of at most 64 KB, requires `ok`, `manifest` and `url`, requires an https URL and
        /// then has `_verificador` parse the manifest string.
        /// </summary>
        private async Task<Consulta> ConsultarAsync(CancellationToken ct)
        {
            HttpResponseMessage resp;
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Post, _api + "/descarga/instalador")
                {
                    Content = new StringContent("{\"instalador\":1}", new UTF8Encoding(false), "application/json"),
                };
                // The request is disposed once headers arrive; the response stays open for the
                // body read and is disposed by the `using` further down.
                using (req) resp = await EnviarAsync(req, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (!ct.IsCancellationRequested && EsTransporte(e))
            {
                // The filter skips this when the user cancelled, so cancellation propagates
                // instead of being reported as a lost connection.
                return new Consulta
                {
                    Fallo = Fallar(FalloInstalar.SinConexion,
                        "No pudimos conectarnos. Revisa tu conexión a internet y vuelve a intentar.",
                        "API sin respuesta: " + Mensaje(e)),
                };
            }

            using (resp)
            {
                // 503, 429 and 426 each have their own failure kind and message. Any other non-200
                // code is reported as a connection problem with the number logged.
                int estado = (int)resp.StatusCode;
                if (estado == 503)
                    return new Consulta
                    {
                        Fallo = Fallar(FalloInstalar.ServidorPublicando,
                            "Estamos publicando una actualización. Intenta de nuevo en unos minutos.", "API 503"),
                    };
                if (estado == 429)
                    return new Consulta
                    {
                        Fallo = Fallar(FalloInstalar.LimiteDeIntentos,
                            "Hubo demasiados intentos seguidos. Espera unos minutos y vuelve a intentar.", "API 429"),
                    };
                if (estado == 426)
                    return new Consulta
                    {
                        Fallo = Fallar(FalloInstalar.InstaladorObsoleto,
                            "Hay una versión nueva de este instalador. Descárgala de nuevo en tienda.example/descargar.",
                            "API 426: instalador obsoleto"),
                    };
                if (estado != 200)
                    return new Consulta
                    {
                        Fallo = Fallar(FalloInstalar.SinConexion,
                            "No pudimos conectarnos. Revisa tu conexión a internet y vuelve a intentar.",
                            "API respondio HTTP " + estado),
                    };

                string cuerpo;
                try
                {
                    // The cap stops an oversized or endless response from filling memory. Reads
                    // are guarded by the same inactivity timer as the download.
                    cuerpo = await LeerConTopeAsync(resp.Content, MaxCuerpoApi, ct).ConfigureAwait(false);
                }
                catch (Exception e) when (!ct.IsCancellationRequested && EsTransporte(e))
                {
                    return new Consulta
                    {
                        Fallo = Fallar(FalloInstalar.SinConexion,
                            "No pudimos conectarnos. Revisa tu conexión a internet y vuelve a intentar.",
                            "API cortada: " + Mensaje(e)),
                    };
                }
                // Null means either a declared `Content-Length` or the bytes actually read went
                // past `MaxCuerpoApi`.
                if (cuerpo == null)
                    return new Consulta
                    {
                        Fallo = Fallar(FalloInstalar.SinConexion,
                            "No pudimos conectarnos. Revisa tu conexión a internet y vuelve a intentar.",
                            "respuesta de la API mayor a 64 KB"),
                    };

                // Each of the three fields needs the exact type: `ok` must be a true boolean,
                // while `manifest` and `url` must be strings. A missing or mistyped field gives
                // the same "unreadable" failure.
                var raiz = JsonTolerante.Objeto(cuerpo);
                if (raiz == null || !raiz.TryGetValue("ok", out object okObj) || !(okObj is bool ok) || !ok
                    || !raiz.TryGetValue("manifest", out object manifestObj) || !(manifestObj is string manifiesto)
                    || !raiz.TryGetValue("url", out object urlObj) || !(urlObj is string urlTexto))
                    return new Consulta
                    {
                        Fallo = Fallar(FalloInstalar.SinConexion,
                            "No pudimos conectarnos. Revisa tu conexión a internet y vuelve a intentar.",
                            "respuesta de la API ilegible"),
                    };

                // Only absolute URLs are accepted; a relative path is treated as a malformed
                // answer, not as a security failure.
                if (!Uri.TryCreate(urlTexto, UriKind.Absolute, out var url))
                    return new Consulta
                    {
                        Fallo = Fallar(FalloInstalar.SinConexion,
                            "No pudimos conectarnos. Revisa tu conexión a internet y vuelve a intentar.",
                            "la API devolvio una url invalida"),
                    };
                // A non-https URL counts as a security failure rather than a connection one.
                // Redirects during the download itself are checked again in `DescargarAsync`.
                if (url.Scheme != Uri.UriSchemeHttps)
                    return new Consulta
                    {
                        Fallo = Fallar(FalloInstalar.VerificacionFallida,
                            "La descarga no pasó la verificación de seguridad. Vuelve a intentar; si se repite, escríbenos a soporte@tienda.example.",
                            "la url de descarga no es https (esquema " + url.Scheme + ")"),
                    };

                // The manifest is used only after `_verificador` accepts it; its `Version`,
                // `Bytes`, `Sha256` and `Firmante` drive every later check.
                if (!_verificador.TryParsear(manifiesto, out var m, out var motivo))
                    return new Consulta
                    {
                        Fallo = Fallar(FalloInstalar.VerificacionFallida,
                            "La descarga no pasó la verificación de seguridad. Vuelve a intentar; si se repite, escríbenos a soporte@tienda.example.",
                            "manifiesto rechazado: " + motivo),
                    };

                // `release` is optional and only logged; a missing or non-string value is written
                // as "?".
                string release = raiz.TryGetValue("release", out object rel) && rel is string r ? r : "?";
                _log.Escribir("manifiesto ok version=" + m.Version + " bytes=" + m.Bytes + " sha256=" + m.Sha256
                    + " firmante=" + m.Firmante + " release=" + release);
                return new Consulta { Manifiesto = m, Url = url };
            }
        }

        /// <summary>
        /// Una falla de red o un corte deliberado (el vigilante de inactividad, una respuesta que
        /// obliga a reiniciar). <see cref="EsTransporte"/> la reconoce como corte de red.
        /// </summary>
        private sealed class ErrorTransporte : Exception
        {
            /// <summary>
            /// Every constructor takes a message; the overload with an inner exception keeps the
            /// original socket or stream error for `Mensaje` to log.
            /// </summary>
            public ErrorTransporte(string mensaje) : base(mensaje) { }
            public ErrorTransporte(string mensaje, Exception interna) : base(mensaje, interna) { }
        }

        /// <summary>
        /// Returns the body as UTF-8 text, or null when it exceeds `tope`. Bytes that are not valid
        /// UTF-8 give an empty string instead of a partly decoded one.
        /// </summary>
        private async Task<string> LeerConTopeAsync(HttpContent contenido, int tope, CancellationToken ct)
        {
            long? total = contenido.Headers.ContentLength;
            // A declared length over the cap rejects without reading. When the header is absent,
            // `total > tope` is false and the loop below enforces the cap.
            if (total > tope) return null;
            using (var s = await AbrirCuerpoAsync(contenido).ConfigureAwait(false))
            using (var ms = new MemoryStream())
            {
                var buf = new byte[8192];
                int n;
                while ((n = await LeerVigiladoAsync(s, buf, ct).ConfigureAwait(false)) > 0)
                {
                    ms.Write(buf, 0, n);
                    // Checked after each write: with a 65536-byte cap, a 65537th byte makes the
                    // length exceed it and the method returns null.
                    if (ms.Length > tope) return null;
                }
                // Decoding throws on invalid bytes instead of substituting replacement characters.
                try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(ms.ToArray()); }
                catch (ArgumentException) { return ""; }
            }
        }

        /// <summary>
        /// Sends with `ResponseHeadersRead`, so only the headers are awaited here and the body is
        /// streamed later.
        /// </summary>
        private async Task<HttpResponseMessage> EnviarAsync(HttpRequestMessage req, CancellationToken ct)
        {
            // El corte de red llega como lo que el stack tenga a mano: IOException o
            // TaskCanceledException sin CancellationToken propio (el timeout del HttpClient). Son
            // transporte, no una falla local nueva; el que trae el token cancelado es el usuario.
            try
            {
                // The caller's token is passed straight through; the client's own timeout surfaces
                // as `TaskCanceledException` while that token is still not cancelled.
                return await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (!ct.IsCancellationRequested &&
                (e is IOException || e is TaskCanceledException || e is ObjectDisposedException))
            {
                // Wrapping makes these cuts recognisable to `EsTransporte`, so the download loop
                // retries instead of reporting a local disk error.
                throw new ErrorTransporte("la conexion fallo", e);
            }
        }

        /// <summary>
        /// Opening the response stream can fail the same way a read does; those cases are wrapped
        /// as transport.
        /// </summary>
        private static async Task<Stream> AbrirCuerpoAsync(HttpContent contenido)
        {
            try
            {
                return await contenido.ReadAsStreamAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The original exception becomes the inner exception, so `Mensaje` still logs the
                // underlying cause.
                throw new ErrorTransporte("no se pudo abrir el cuerpo de la respuesta", e);
            }
        }

        /// <summary>
        /// Either `Sha256` holds the full-file hash or `Rechazo` explains why the server's data
        /// contradicts the manifest; callers test `Rechazo` first.
        /// </summary>
        private struct Descarga
        {
            public string Sha256;
            public string Rechazo;
        }

        /// <summary>
        /// Hashes the whole file as it is built, including bytes already on disk when resuming, and
        /// returns that hash without comparing it. Throwing `ErrorTransporte` tells the caller to
        /// retry; returning `Rechazo` tells it to give up and discard.
        /// </summary>
        private async Task<Descarga> DescargarAsync(Uri url, string parcial, Manifiesto m, CancellationToken ct)
        {
            // The partial's length is the resume point. The marker in `PrepararParcial` has
            // already ensured those bytes belong to this release.
            long migaja = File.Exists(parcial) ? new FileInfo(parcial).Length : 0;
            if (migaja > m.Bytes)
            {
                _log.Escribir("el .parcial excede el manifiesto; desde cero");
                BorrarSeguro(parcial);
                migaja = 0;
            }

            using (var sha = SHA256.Create())
            {
                // A partial already of full size, for example after a cut between flush and
                // rename, is only re-hashed from disk with no network request.
                if (migaja == m.Bytes)
                {
                    _log.Escribir("el .parcial ya esta completo; solo se verifica");
                    using (var fs = new FileStream(parcial, FileMode.Open, FileAccess.Read, FileShare.Read))
                        HashearExistente(fs, sha, migaja);
                    // The hash is finished with an empty final block, because every byte was
                    // already fed in through `TransformBlock`.
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    return new Descarga { Sha256 = Hash.Hex(sha.Hash) };
                }
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                if (migaja > 0)
                {
                    // Se pide Range solo si el .parcial ya tiene bytes.
                    req.Headers.Range = new RangeHeaderValue(migaja, null);
                }
                // With a manifest of 1,000 bytes and 400 on disk, the request asks for
                // "bytes=400-" and the log reads "descargando desde el byte 400".
                _log.Escribir(migaja > 0 ? "descargando desde el byte " + migaja : "descargando desde cero");

                HttpResponseMessage resp;
                using (req) resp = await EnviarAsync(req, ct).ConfigureAwait(false);
                using (resp)
                {
                    // Si las redirecciones terminaron en una url sin https, se rechaza la descarga.
                    Uri destino = resp.RequestMessage?.RequestUri;
                    // `RequestMessage.RequestUri` holds the URL after redirects; an http final hop
                    // is rejected even though the API gave https.
                    if (destino != null && destino.IsAbsoluteUri && destino.Scheme != Uri.UriSchemeHttps)
                        return new Descarga { Rechazo = "la descarga se redirigio a una url sin https (esquema " + destino.Scheme + ")" };

                    long existente;
                    // A resume is accepted only when a 206 answer carries a range starting exactly
                    // at `migaja`. A total size other than the manifest's is a rejection, not a
                    // retry.
                    if (migaja > 0 && resp.StatusCode == HttpStatusCode.PartialContent)
                    {
                        var rango = resp.Content.Headers.ContentRange;
                        if (rango != null && rango.HasLength && rango.Length != m.Bytes)
                            return new Descarga { Rechazo = "tamano no calza: Content-Range total " + rango.Length + " vs manifiesto " + m.Bytes };
                        if (rango == null || !rango.HasRange || rango.From != migaja)
                        {
                            // Un 206 que no empieza donde se pidió: se reinicia igual que ante un 416.
                            BorrarSeguro(parcial);
                            // The partial is deleted before throwing, so the retry sends a plain
                            // GET from byte zero.
                            throw new ErrorTransporte("206 que no empieza en el byte " + migaja + "; se reinicia desde cero");
                        }
                        existente = migaja;
                    }
                    else if (resp.StatusCode == HttpStatusCode.OK)
                    {
                        // A 200 answer to a Range request carries the whole file; `existente = 0`
                        // makes the stream below open with `FileMode.Create`, which truncates the
                        // old bytes.
                        if (migaja > 0) _log.Escribir("el servidor ignoro el rango; se reescribe desde cero");
                        existente = 0;
                    }
                    else if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        // El .parcial no cuadra con el archivo que sirve el release: se empieza de cero.
                        BorrarSeguro(parcial);
                        // Deleting the partial before the retry avoids asking for the same
                        // unsatisfiable range again.
                        throw new ErrorTransporte("HTTP 416; se reinicia desde cero");
                    }
                    else
                    {
                        // Any other status counts as a network problem and takes one of the
                        // `MaxIntentos` attempts.
                        throw new ErrorTransporte("descarga respondio HTTP " + (int)resp.StatusCode);
                    }

                    long? restoServidor = resp.Content.Headers.ContentLength;
                    // The bytes on disk plus the declared remainder must equal the manifest size.
                    // With a manifest of 1,000, 400 on disk and a `Content-Length` of 600 the
                    // check passes; a length of 700 is rejected before anything is written.
                    if (restoServidor.HasValue && existente + restoServidor.Value != m.Bytes)
                        return new Descarga
                        {
                            Rechazo = "tamano no calza: servidor " + (existente + restoServidor.Value) + " vs manifiesto " + m.Bytes,
                        };

                    // `FileShare.Read` lets others read but not write while the file is open;
                    // `ReadWrite` access is needed because resumed bytes are read back for
                    // hashing.
                    using (var fs = new FileStream(parcial, existente == 0 ? FileMode.Create : FileMode.Open,
                               FileAccess.ReadWrite, FileShare.Read, Buffer))
                    {
                        // Resumed bytes are re-hashed from disk first, so the final hash covers
                        // the whole file and not just the newly received part.
                        if (existente > 0) HashearExistente(fs, sha, existente);
                        fs.Position = existente;

                        long total = existente;
                        // The first report shows the resume point right away; later reports go out
                        // every `CadaProgreso` bytes and once at the exact end.
                        Reportar(Paso.Descargando, total, m.Bytes);
                        long ultimoAviso = total;
                        var buf = new byte[Buffer];
                        using (var cuerpo = await AbrirCuerpoAsync(resp.Content).ConfigureAwait(false))
                        {
                            for (;;)
                            {
                                int n = await LeerVigiladoAsync(cuerpo, buf, ct).ConfigureAwait(false);
                                if (n == 0) break;
                                // This is checked before writing, so a server that sends more than
                                // the manifest says never grows the partial past `m.Bytes`.
                                if (total + n > m.Bytes)
                                    return new Descarga { Rechazo = "tamano no calza: el servidor manda mas de " + m.Bytes + " bytes" };
                                fs.Write(buf, 0, n);
                                sha.TransformBlock(buf, 0, n, null, 0);
                                total += n;
                                // With 80 KB reads, a 256 KB threshold gives one report about
                                // every four reads (320 KB). The `total == m.Bytes` term forces a
                                // final report at 100%.
                                if (total - ultimoAviso >= CadaProgreso || total == m.Bytes)
                                {
                                    Reportar(Paso.Descargando, total, m.Bytes);
                                    ultimoAviso = total;
                                }
                            }
                        }
                        // Los bytes quedan en disco antes de verificar.
                        fs.Flush(flushToDisk: true);
                        // Un cuerpo que termina antes del tamaño del manifiesto se trata como corte de red;
                        // el rechazo de arriba cubre el caso contrario (más bytes que el manifiesto).
                        if (total < m.Bytes)
                            throw new ErrorTransporte("el cuerpo termino en el byte " + total + " de " + m.Bytes);
                    }

                    // Only reached when `total` equals `m.Bytes`; a short body threw above and an
                    // oversized one was rejected inside the loop.
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    return new Descarga { Sha256 = Hash.Hex(sha.Hash) };
                }
            }
        }

        /// <summary>
        /// Una lectura que no entrega datos dentro de <see cref="Inactividad"/> se corta y se
        /// trata como corte de red.
        /// </summary>
        private async Task<int> LeerVigiladoAsync(Stream cuerpo, byte[] buf, CancellationToken ct)
        {
            // Each read gets its own timer linked to the caller's token, so `Inactividad` limits
            // the gap between chunks, not the length of the whole download.
            using (var vigia = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                vigia.CancelAfter(Inactividad);
                int n = 0;
                ExceptionDispatchInfo fallo = null;
                using (var registro = vigia.Token.Register(() =>
                {
                    // Closing the stream on cancellation unblocks reads that do not watch the
                    // token; any error from `Dispose` is only logged.
                    try { cuerpo.Dispose(); } catch (Exception e) { _log.Escribir("el vigia no pudo cerrar el stream: " + Mensaje(e)); }
                }))
                {
                    try { n = await cuerpo.ReadAsync(buf, 0, buf.Length, vigia.Token).ConfigureAwait(false); }
                    catch (Exception e) { fallo = ExceptionDispatchInfo.Capture(e); }
                }
                // The order decides the exception type. User cancellation is checked first, then
                // the watchdog (as transport), then any other read error. A stream closed by the
                // watchdog therefore never appears as a plain `ObjectDisposedException`.
                if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                if (vigia.IsCancellationRequested)
                    throw new ErrorTransporte("sin datos por " + Inactividad.TotalSeconds + " s");
                if (fallo != null)
                {
                    var e = fallo.SourceException;
                    // El corte por socket llega como ObjectDisposedException, IOException o
                    // TaskCanceledException sin token propio; el OperationCanceledException del
                    // usuario y el del vigía ya se trataron arriba, así que esto es transporte.
                    if (e is IOException || e is ObjectDisposedException || e is TaskCanceledException)
                        throw new ErrorTransporte("lectura de la red cortada", e);
                    // Any other exception is rethrown with its original stack trace through
                    // `ExceptionDispatchInfo`.
                    fallo.Throw();
                }
                // A 0 here means the end of the body, which the callers use to stop reading.
                return n;
            }
        }

        /// <summary>
        /// Feeds the first `hasta` bytes of the file into the hash from position 0, leaving the
        /// position at `hasta`. Reading less than that means the file shrank, which is reported as
        /// an `IOException`.
        /// </summary>
        private static void HashearExistente(FileStream fs, HashAlgorithm sha, long hasta)
        {
            fs.Position = 0;
            var buf = new byte[Buffer];
            long leido = 0;
            while (leido < hasta)
            {
                // Each chunk is at most one buffer, and less for the tail: with `hasta` = 100 KB,
                // that is 80 KB and then 20 KB.
                int queda = (int)Math.Min(buf.Length, hasta - leido);
                int n = fs.Read(buf, 0, queda);
                // The `IOException` is not a transport error, so `EjecutarInternoAsync` reports it
                // as `ErrorLocal`.
                if (n <= 0) throw new IOException("el .parcial se acorto mientras se leia");
                sha.TransformBlock(buf, 0, n, null, 0);
                leido += n;
            }
        }

        /// <summary>
        /// Checks the file in order: open, size, SHA-256, then Authenticode. `fueContenido` is set
        /// only for open, read, size and hash failures, so an Authenticode failure is returned
        /// without a new download. On success the open stream is handed to the result; on every
        /// failure after a successful open, `finally` closes and deletes the file.
        /// </summary>
        private ResultadoInstalar VerificarFinal(string final, Manifiesto m, out bool fueContenido)
        {
            fueContenido = false;
            Reportar(Paso.Verificando, 0, m.Bytes);
            FileStream fs = null;
            try
            {
                try
                {
                    fs = new FileStream(final, FileMode.Open, FileAccess.Read, FileShare.Read, Buffer,
                        FileOptions.SequentialScan);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // A file that cannot be opened is treated as bad content and deleted, so the
                    // caller downloads again.
                    fueContenido = true;
                    var falla = Fallar(FalloInstalar.VerificacionFallida,
                        "La descarga no pasó la verificación de seguridad. Vuelve a intentar; si se repite, escríbenos a soporte@tienda.example.",
                        "no se pudo abrir el instalador: " + Mensaje(e));
                    BorrarSeguro(final);
                    return falla;
                }

                // No explicit delete is needed here: `fs` is still set, so `finally` closes and
                // deletes the file.
                if (fs.Length != m.Bytes)
                {
                    fueContenido = true;
                    return Fallar(FalloInstalar.VerificacionFallida,
                        "La descarga no pasó la verificación de seguridad. Vuelve a intentar; si se repite, escríbenos a soporte@tienda.example.",
                        "tamano no calza: archivo " + fs.Length + " vs manifiesto " + m.Bytes);
                }

                var sha = Hash.Sha256Hex(fs);
                if (!string.Equals(sha, m.Sha256, StringComparison.Ordinal))
                {
                    fueContenido = true;
                    return Fallar(FalloInstalar.VerificacionFallida,
                        "La descarga no pasó la verificación de seguridad. Vuelve a intentar; si se repite, escríbenos a soporte@tienda.example.",
                        "sha256 no calza: esperado " + m.Sha256 + ", archivo " + sha);
                }

                Autenticode.Veredicto veredicto;
                try
                {
                    // The path is verified while this process holds the file open with
                    // `FileShare.Read`, so no other process can write to it between the hash and
                    // the signature check.
                    veredicto = _autenticode(final, m.Firmante);
                }
                catch (Exception e)
                {
                    _log.Escribir("Authenticode lanzo: " + Mensaje(e));
                    // An exception from the injected verifier counts as an `Error` verdict, which
                    // fails verification like any other verdict that is not `Valido`.
                    veredicto = Autenticode.Veredicto.Error;
                }
                if (veredicto != Autenticode.Veredicto.Valido)
                    return Fallar(FalloInstalar.VerificacionFallida,
                        "La descarga no pasó la verificación de seguridad. Vuelve a intentar; si se repite, escríbenos a soporte@tienda.example.",
                        "Authenticode " + veredicto + " (esperado CN=" + m.Firmante + ")");

                _log.Escribir("verificado " + final);
                var resultado = new ResultadoInstalar();
                resultado.Ok = true;
                resultado.RutaVerificada = final;
                resultado.Detalle = "verificado";
                // The open handle moves into the result through `Retencion`. While it lives,
                // others can only read the file, which keeps the verified bytes unchanged until
                // the caller starts it.
                resultado.Retencion = fs;
                // Clearing the local stops `finally` from closing and deleting the file that was
                // just handed over.
                fs = null;
                return resultado;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // An IO error while reading (for example during hashing) is treated as bad content
                // so the caller downloads again.
                fueContenido = true;
                return Fallar(FalloInstalar.VerificacionFallida,
                    "La descarga no pasó la verificación de seguridad. Vuelve a intentar; si se repite, escríbenos a soporte@tienda.example.",
                    "error leyendo el instalador: " + Mensaje(e));
            }
            finally
            {
                // Reached on every failure after the file was opened; the handle is closed before
                // the delete because an open file cannot be removed.
                if (fs != null)
                {
                    fs.Dispose();
                    BorrarSeguro(final);
                }
            }
        }

        /// <summary>
        /// Needs a path ending in `.parcial`. "…\POSSetup.exe.parcial" loses 8 characters and gains
        /// ".parcial.sha256", giving "…\POSSetup.exe.parcial.sha256".
        /// </summary>
        private static string ShaParcialDe(string parcial) => parcial.Substring(0, parcial.Length - SufijoParcial.Length) + SufijoShaParcial;

        /// <summary>
        /// Un .parcial con los bytes de otro release no se mezcla con el nuevo: si la marca no
        /// calza con el SHA-256 del manifiesto se borra, y la marca se reescribe con el actual.
        /// </summary>
        private void PrepararParcial(string parcial, string sha)
        {
            // A marker that is missing or unreadable leaves `previo` null, which never equals the
            // SHA-256, so any partial present is discarded.
            string marca = ShaParcialDe(parcial);
            string previo = null;
            try
            {
                if (File.Exists(marca)) previo = File.ReadAllText(marca).Trim();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                _log.Escribir("no se pudo leer la marca del .parcial: " + Mensaje(e));
            }
            // With no partial on disk nothing is deleted; the marker is still written so the next
            // resume can trust the bytes about to be stored.
            if (File.Exists(parcial) && !string.Equals(previo, sha, StringComparison.Ordinal))
            {
                _log.Escribir("el .parcial es de otro release; desde cero");
                BorrarSeguro(parcial);
            }
            // A failure to write the marker is only logged. On the next run the partial will then
            // look foreign and be deleted, costing a full download but never mixing releases.
            try { File.WriteAllText(marca, sha); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                _log.Escribir("no se pudo escribir la marca del .parcial: " + Mensaje(e));
            }
        }

        /// <summary>
        /// Removes the partial and its marker together, so a later run starts clean.
        /// </summary>
        private void BorrarParcial(string parcial)
        {
            BorrarSeguro(parcial);
            BorrarSeguro(ShaParcialDe(parcial));
        }

        /// <summary>
        /// Keeps only the current version's folder under `_carpeta`; the name comparison ignores
        /// case, and every other subfolder is removed recursively.
        /// </summary>
        private void BorrarOtrasVersiones(string version)
        {
            try
            {
                foreach (var dir in Directory.GetDirectories(_carpeta))
                {
                    if (string.Equals(Path.GetFileName(dir), version, StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        // A folder that is locked or denied is logged and skipped; the others are
                        // still deleted.
                        Directory.Delete(dir, recursive: true);
                        _log.Escribir("borrada carpeta vieja " + Path.GetFileName(dir));
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        _log.Escribir("no se pudo borrar la carpeta vieja " + Path.GetFileName(dir) + ": " + Mensaje(e));
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // A listing failure is only logged, so the download still proceeds.
                _log.Escribir("no se pudieron listar las carpetas viejas: " + Mensaje(e));
            }
        }

        /// <summary>
        /// Deletes a file if present; IO and permission errors are logged rather than thrown, so
        /// cleanup never replaces the real result.
        /// </summary>
        private void BorrarSeguro(string ruta)
        {
            try { if (File.Exists(ruta)) File.Delete(ruta); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                _log.Escribir("no se pudo borrar " + Path.GetFileName(ruta) + ": " + Mensaje(e));
            }
        }

        /// <summary>
        /// Used when no `espacioLibre` delegate is given. Any failure gives -1, which the caller
        /// treats as "not measured".
        /// </summary>
        private static long EspacioLibreDelVolumen(string carpeta)
        {
            try
            {
                string raiz = Path.GetPathRoot(carpeta);
                // Network share roots start with "\\" and get -1 instead of a `DriveInfo` lookup.
                if (string.IsNullOrEmpty(raiz) || raiz.StartsWith(@"\\", StringComparison.Ordinal)) return -1;
                return new DriveInfo(raiz).AvailableFreeSpace;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Every failure path goes through here, so each one is logged with its kind and a
        /// sanitized detail before the result is built.
        /// </summary>
        private ResultadoInstalar Fallar(FalloInstalar fallo, string mensaje, string detalle)
        {
            string d = Bitacora.Sanear(detalle);
            _log.Escribir("fallo " + fallo + ": " + d);
            return ResultadoInstalar.Falla(fallo, mensaje, d);
        }

        /// <summary>
        /// Sent on the calling thread; subscribers must marshal to the UI themselves if needed.
        /// </summary>
        private void Reportar(Paso paso, long bytes, long total)
        {
            // Un error del suscriptor no detiene la descarga: solo se anota en la bitácora.
            try { Progreso?.Invoke(paso, bytes, total); }
            catch (Exception e) { _log.Escribir("la UI rechazo un aviso de progreso: " + Mensaje(e)); }
        }

        /// <summary>
        /// Counts as a network cut: this class's own wrapper, HTTP and web exceptions, and
        /// `IOException`s whose inner exception comes from a socket or a web request.
        /// </summary>
        private static bool EsTransporte(Exception e)
            => e is ErrorTransporte || e is HttpRequestException || e is WebException
                || (e is IOException && (e.InnerException is SocketException || e.InnerException is WebException));

        /// <summary>
        /// The low 16 bits of `HResult` carry the Windows code. For example 0x80070070 masked with
        /// 0xFFFF gives 0x70, which is 112.
        /// </summary>
        private static bool EsDiscoLleno(Exception e)
        {
            if (!(e is IOException)) return false;
            int codigo = e.HResult & 0xFFFF;
            return codigo == 112 || codigo == 39; // ERROR_DISK_FULL; ERROR_HANDLE_DISK_FULL
        }

        /// <summary>
        /// El tipo y el mensaje de la excepción y de sus internas, saneado para la bitácora.
        /// </summary>
        private static string Mensaje(Exception e)
        {
            // Walks the whole chain of inner exceptions, giving for example "HttpRequestException:
            // a <- SocketException: b", and sanitizes the text once at the end.
            var sb = new StringBuilder(e.GetType().Name + ": " + e.Message);
            for (var inner = e.InnerException; inner != null; inner = inner.InnerException)
                sb.Append(" <- " + inner.GetType().Name + ": " + inner.Message);
            return Bitacora.Sanear(sb.ToString());
        }

        /// <summary>
        /// Only the host of the API is logged, not its path; a base that is not an absolute URL is
        /// logged as "?".
        /// </summary>
        private static string HostDe(string url)
            => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "?";
    }
}
