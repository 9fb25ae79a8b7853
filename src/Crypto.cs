/*
 * Checks an RSA signature made with SHA-256 against one fixed public key, and computes a file's
 * SHA-256 as lowercase hex while reporting how many bytes have been read so far.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IxlaNix
{
    // подпись списка обновлений (RSA, SHA-256) и хеши файлов
    internal static class Crypto
    {
        /// <summary>
        /// The RSA public key in the XML form that FromXmlString reads. Verify loads it into a new
        /// provider on each call.
        /// </summary>
        const string PublicKey = "<RSAKeyValue><Modulus>1yaVsFoauIt1AkVgT/uTVwYxpXr7dOkIib/pC6PIYTbLNVxvdEnlcJXVg2HdbtFqD4ORaJxJ1Ny4Bp0WXz/AJ0cMN9JDwv6b1Fxljc0kS1gGSzne7y3in2aPZD3BgHDC12lYO9bFcyVQDaevypdTcppcqvDkzAEoAIDBXXBm2c3dy6ZilqV2s/Q51K/gP4XLgssLQt5XJCQvMiM9Ykpe92Z/OxEg/r9bE4IRdB/4BA/dP5zgPQIJU46q2kefDXy5CKlLHQmO93ZAemARcYrD5J/PnURZwlCmcfnNqwvqdrZZ2KWjijUiapHlQ9XewvYwLrMiCklan6WWXoKwmmmkpQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Any failure gives false instead of an exception. This covers a null sig, text that is
        /// not base64 and a key that does not load, so callers see one outcome for every bad case.
        /// </summary>
        public static bool Verify(byte[] data, string sig)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKey);
                    // Trim drops surrounding whitespace, such as a trailing newline in a
                    // downloaded signature file, before the base64 is decoded.
                    return rsa.VerifyData(data, "SHA256", Convert.FromBase64String(sig.Trim()));
                }
            }
            catch { return false; }
        }

        public static string Sha256File(string path, Action<long> progress)
        {
            // Unlike Verify, this method lets exceptions through, such as the one File.OpenRead
            // throws for a missing file.
            using (FileStream fs = File.OpenRead(path))
            using (SHA256 h = SHA256.Create())
            {
                // 1 << 18 is 262144 bytes per read.
                byte[] buf = new byte[1 << 18];
                int n;
                long done = 0;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    h.TransformBlock(buf, 0, n, null, 0);
                    done += n;
                    // progress gets the running total, not the size of the block. A 600000-byte
                    // file reports 262144, 524288 and 600000. An empty file never calls it.
                    progress(done);
                }
                // A zero-length final block closes the hash. h.Hash can only be read after this
                // call.
                h.TransformFinalBlock(buf, 0, 0);
                return Hex(h.Hash);
            }
        }

        public static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            // x2 gives two lowercase hex digits per byte, so a 32-byte SHA-256 becomes 64
            // characters.
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}
