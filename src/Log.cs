/*
 * Appends timestamped lines to a log file under Paths.Logs, rotating it once it passes 1 MB, and
 * returns its last lines for display. Writing never throws, so any code can call it from a catch
 * block.
 */
using System;
using System.IO;
using System.Text;

namespace Garrinia
{
    // Registro local append-only. Nunca se envia nada a ningun sitio.
    static class Log
    {
        /// <summary>
        /// Serializes rotation and appends within this process.
        /// </summary>
        static readonly object Gate = new object();

        public static void Write(string message)
        {
            try
            {
                lock (Gate)
                {
                    Paths.Ensure();
                    string file = Path.Combine(Paths.Logs, "garrinia.log");
                    // Rotacion sencilla: si pasa de 1 MB archivamos el anterior.
                    try
                    {
                        FileInfo fi = new FileInfo(file);
                        // Past 1048576 bytes the file is renamed to the old log, replacing any
                        // previous one, so at most two files exist.
                        if (fi.Exists && fi.Length > 1024 * 1024)
                        {
                            string old = Path.Combine(Paths.Logs, "garrinia.old.log");
                            if (File.Exists(old)) File.Delete(old);
                            File.Move(file, old);
                        }
                    }
                    catch { }
                    // Reached even when rotation failed, because that failure is ignored.
                    string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}{2}", DateTime.Now, message, Environment.NewLine);
                    File.AppendAllText(file, line, Encoding.UTF8);
                }
            }
            catch { }
        }

        /// <summary>
        /// ex.ToString keeps the type, the message and the stack trace; a null exception is logged
        /// as a question mark.
        /// </summary>
        public static void Error(string where, Exception ex)
        {
            Write("ERROR " + where + ": " + (ex == null ? "?" : ex.ToString()));
        }

        public static string Tail(int lines)
        {
            try
            {
                string file = Path.Combine(Paths.Logs, "garrinia.log");
                if (!File.Exists(file)) return "";
                string[] all = File.ReadAllLines(file);
                int from = Math.Max(0, all.Length - lines);
                StringBuilder sb = new StringBuilder();
                for (int i = from; i < all.Length; i++) sb.AppendLine(all[i]);
                return sb.ToString();
            }
            catch (Exception ex) { return "No se pudo leer el log: " + ex.Message; }
        }
    }
}
