using System;
using System.Security.Cryptography;
using System.Text;

namespace Garrinia
{
    // Identificador del equipo: SHA-256 de MachineGuid, la CPU y el nombre del equipo.
    internal static class Hwid
    {
        static string value;

        /// <summary>
        /// Computed once per run and shown as four groups of four upper-case hex digits.
        /// </summary>
        public static string Value
        {
            get
            {
                if (value != null) return value;
                string guid = Convert.ToString(Regx.Read("HKLM", @"SOFTWARE\Microsoft\Cryptography", "MachineGuid").Value);
                byte[] hash;
                using (SHA256 sha = SHA256.Create())
                    hash = sha.ComputeHash(Encoding.UTF8.GetBytes(guid + "|" + Sys.CpuName + "|" + Environment.MachineName));
                string hex = BitConverter.ToString(hash, 0, 8).Replace("-", "");
                value = hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
                return value;
            }
        }
    }
}
