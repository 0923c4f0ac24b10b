using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace KeyMaze2Service
{
    /// <summary>
    /// Conversions de chaînes pour le rapport d'erreur et les trames de la montre
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Texte UTF-8 en Base64
        /// </summary>
        public static string EncodeToBase64(this string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Texte UTF-8 compressé (GZip) puis en Base64
        /// </summary>
        public static string CompressString(this string text)
        {
            byte[] tabTexte = Encoding.UTF8.GetBytes(text);
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress))
                    zip.Write(tabTexte, 0, tabTexte.Length);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Un octet par caractère (0x80 reste 0x80)
        /// </summary>
        public static byte[] ToByteArray(this string text)
        {
            return text.Select(c => (byte)c).ToArray();
        }
    }
}
