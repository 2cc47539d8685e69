using System;
using System.IO;
using System.Text;

namespace LanleFen.Core
{
    /// <summary>
    /// La bitácora que lee soporte: una línea con fecha y hora por evento, en un archivo de la
    /// carpeta temporal. Nunca lanza: se escribe también desde el hilo del vigilante.
    /// </summary>
    internal sealed class Bitacora
    {
        private const string NombreArchivo = "LanleFen.log";

        private readonly string _ruta;
        private readonly object _cerrojo = new object();

        public Bitacora(string carpeta)
        {
            _ruta = Path.Combine(carpeta, NombreArchivo);
        }

        public void Escribir(string linea)
        {
            try
            {
                lock (_cerrojo)
                    File.AppendAllText(_ruta, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + Sanear(linea) + Environment.NewLine);
            }
            catch (Exception)
            {
                // Sin bitácora se sigue igual: no hay dónde más anotarlo.
            }
        }

        /// <summary>El texto en una sola línea: cada carácter de control (CR, LF, tab...) pasa a espacio.</summary>
        public static string Sanear(string texto)
        {
            if (texto == null) return "";
            var sb = new StringBuilder(texto.Length);
            foreach (char c in texto) sb.Append(char.IsControl(c) ? ' ' : c);
            return sb.ToString();
        }
    }
}
