/*
 * Runs an external program hidden and without a shell, and collects its standard output and error
 * into a CmdResult. The program is killed once a time limit passes. A failure to start is logged
 * and returned as Code -1 with the message in Err, so callers only check Ok, Code and Text.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace Garrinia
{
    class CmdResult
    {
        public int Code = 0;
        public string Out = "";
        public string Err = "";
        public bool Timeout = false;
        /// <summary>
        /// Joins both streams with a space and trims the result, so either stream may be empty.
        /// </summary>
        public string Text { get { return (Out + " " + Err).Trim(); } }
        /// <summary>
        /// False on a nonzero exit code and also on a timeout, because a killed process keeps Code
        /// at 0.
        /// </summary>
        public bool Ok { get { return Code == 0 && !Timeout; } }
    }

    // Ejecucion de procesos con salida capturada y tiempo maximo.
    static class Cmd
    {
        public static CmdResult Run(string file, string args, int timeoutMs)
        {
            CmdResult res = new CmdResult();
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = file;
                psi.Arguments = args ?? "";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // Each encoding assignment is guarded, so a failure there does not stop the run.
                try { psi.StandardOutputEncoding = Encoding.UTF8; } catch { }
                try { psi.StandardErrorEncoding = Encoding.UTF8; } catch { }
                using (Process p = new Process())
                {
                    p.StartInfo = psi;
                    p.Start();
                    StringBuilder stdout = new StringBuilder();
                    StringBuilder stderr = new StringBuilder();
                    p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) stdout.AppendLine(e.Data); };
                    p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) stderr.AppendLine(e.Data); };
                    // Both streams are read asynchronously, so a child that fills one pipe cannot
                    // block while the other is being waited on.
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // A timeout of zero or less means 60000 ms.
                    if (!p.WaitForExit(timeoutMs <= 0 ? 60000 : timeoutMs))
                    {
                        res.Timeout = true;
                        try { p.Kill(); } catch { }
                    }
                    else
                    {
                        // The second, unbounded wait lets the asynchronous readers deliver their
                        // last lines before the buffers are read.
                        p.WaitForExit();
                        res.Code = p.ExitCode;
                    }
                    res.Out = stdout.ToString();
                    res.Err = stderr.ToString();
                }
            }
            catch (Exception ex)
            {
                res.Code = -1;
                res.Err = ex.Message;
                Log.Error("Cmd.Run(" + file + ")", ex);
            }
            return res;
        }
    }
}
