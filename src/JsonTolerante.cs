using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace LanleFen.Core
{
    /// <summary>
    /// Lee un objeto JSON como diccionario (string, bool, long, double, null, diccionarios y
    /// listas) sin lanzar nunca.
    /// </summary>
    internal static class JsonTolerante
    {
        /// <summary>El objeto, o null si el texto no es un solo objeto JSON.</summary>
        public static Dictionary<string, object> Objeto(string texto)
        {
            try
            {
                using (var doc = JsonDocument.Parse(texto))
                    return Valor(doc.RootElement) as Dictionary<string, object>;
            }
            catch (Exception)
            {
                // JSON inválido, texto null, números fuera de rango o escapes UTF-16 sueltos.
                return null;
            }
        }

        private static object Valor(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var d = new Dictionary<string, object>();
                    foreach (var p in e.EnumerateObject()) d[p.Name] = Valor(p.Value);
                    return d;
                case JsonValueKind.Array: return e.EnumerateArray().Select(Valor).ToList();
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Number: return e.TryGetInt64(out long l) ? (object)l : e.GetDouble();
                default: return null;
            }
        }
    }
}
