/*
 * Validates license keys offline and turns the valid ones into License objects. Validate trims the
 * inputs and splits the key. It checks the signature with the embedded public modulus, then checks
 * the four payload fields in order: user, machine, expiry. The first check that fails sets error
 * and returns null. Dates travel as whole UTC days counted from the Unix epoch.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Garrinia
{
    /// <summary>Una licencia validada.</summary>
    internal class License
    {
        /// <summary>
        /// User is taken from the signed payload, so its letter case can differ from what was
        /// typed, because the match below ignores case.
        /// </summary>
        public string User;
        public string PlanName;
        public string MaskedKey;
        public bool Lifetime;
        /// <summary>
        /// Day number (see Lic.DayNumber) of the last valid day; 0 for lifetime licenses.
        /// </summary>
        public int ExpiryDay;
        public bool HwidBound;
    }

    // Validacion offline de claves: ZV1-<payload base64url>.<firma base64url>, con el payload
    // "usuario|plan|diaExpiracion|hwid" firmado con RSA-SHA256.
    internal static class Lic
    {
        const string Prefix = "ZV1-";
        // Solo la mitad publica de la clave; la privada no existe en este equipo.
        const string Modulus = "pr++xv88pUymKv8K3zQ+yrc9BlbcmjKABQrilksqlK1dINurGvkXxHbfQpE/dWOlKz4/uPTisoxlgEHztQuLY2PLi9oyfMkfsGj4JBRV0ER9tXlQoOvv/CKL9fPmThNfjKcak5j6RyPunM5yAjOIdvy741DAGFMZxJ+KUw1IUhQ5abugfPd3GMtb/jJ1PX8Ffw3jJ/jPrdAp6QIHhjFtxyMiP3+ohzk77zvKfD81sACXtS1IsNTC/K25f+pssLbwCmNFnyYLP7gunNNHwyMDbJj/y/zaG+8Rn/bqcga/1sXP29UTEv4JgddoFTnicnZL54B/zWLOlabYkOu+n3PBDw==";
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static int DayNumber(DateTime when)
        {
            // Floor keeps instants before the epoch on the earlier day: 36 hours after the epoch
            // gives day 1, and 12 hours before it gives -1, not 0.
            return (int)Math.Floor((when.ToUniversalTime() - Epoch).TotalDays);
        }

        /// <summary>
        /// This is the inverse of DayNumber at midnight UTC: DayToDate(1) is one day after the
        /// epoch.
        /// </summary>
        public static DateTime DayToDate(int day) { return Epoch.AddDays(day); }

        /// <summary>
        /// The signature is checked before any field of the payload is trusted; expiryDay 0 means
        /// lifetime and hwid "*" any machine.
        /// </summary>
        public static License Validate(string key, string user, out string error)
        {
            error = null;
            user = (user ?? "").Trim();
            key = (key ?? "").Trim();
            if (user.Length == 0) { error = "Escribe tu usuario."; return null; }
            if (key.Length == 0) { error = "Escribe tu clave de licencia."; return null; }

            // Without the prefix, or with other than exactly one dot, parts does not have length 2
            // and the key is reported as badly formed.
            string[] parts = key.StartsWith(Prefix, StringComparison.Ordinal) ? key.Substring(Prefix.Length).Split('.') : new string[0];
            byte[] payload = parts.Length == 2 ? FromBase64Url(parts[0]) : null;
            byte[] signature = parts.Length == 2 ? FromBase64Url(parts[1]) : null;
            if (payload == null || signature == null) { error = "La clave no tiene un formato válido."; return null; }
            if (!Verify(payload, signature)) { error = "La clave no es válida: la firma no coincide."; return null; }

            string[] f = Encoding.UTF8.GetString(payload).Split('|');
            int expiry;
            // Exactly four fields are required, and the expiry field must parse as an int, or the
            // key counts as badly formed.
            if (f.Length != 4 || !int.TryParse(f[2], out expiry)) { error = "La clave no tiene un formato válido."; return null; }
            if (!string.Equals(f[0], user, StringComparison.OrdinalIgnoreCase)) { error = "La clave pertenece a otro usuario."; return null; }
            bool bound = f[3] != "*";
            // Both the key's hwid and this machine's hwid pass through Regx.NormalizeHwid, so only
            // the normalized forms have to be equal.
            if (bound && Regx.NormalizeHwid(f[3]) != Regx.NormalizeHwid(Hwid.Value)) { error = "La clave está vinculada a otro equipo."; return null; }
            // expiry is the last valid day: with expiry 100, day 100 still passes and day 101
            // fails.
            if (expiry != 0 && DayNumber(DateTime.UtcNow) > expiry) { error = "Tu licencia expiró el " + DayToDate(expiry).ToString("dd/MM/yyyy") + "."; return null; }

            return new License
            {
                User = f[0],
                PlanName = f[1],
                MaskedKey = "••••" + key.Substring(key.Length - 4),
                Lifetime = expiry == 0,
                ExpiryDay = expiry,
                HwidBound = bound
            };
        }

        static byte[] FromBase64Url(string s)
        {
            try
            {
                s = s.Replace('-', '+').Replace('_', '/');
                // The '=' padding restores a multiple of 4: a 6-character string gets 2 and an
                // 8-character one gets none. An empty part, or text that is not Base64, yields
                // null.
                return s.Length == 0 ? null : Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
            }
            catch (FormatException) { return null; }
        }

        static bool Verify(byte[] payload, byte[] signature)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // The exponent bytes 1, 0, 1 are the common RSA exponent 65537.
                    rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(Modulus), Exponent = new byte[] { 1, 0, 1 } });
                    // A CryptographicException from a malformed modulus or signature counts as a
                    // failed check rather than escaping.
                    return rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature);
                }
            }
            catch (CryptographicException) { return false; }
        }
    }
}
