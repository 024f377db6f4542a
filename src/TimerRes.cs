using System;
using System.Runtime.InteropServices;

namespace Garrinia
{
    // Resolucion del temporizador del sistema (ntdll), en unidades de 100 ns.
    internal static class TimerRes
    {
        [DllImport("ntdll.dll")]
        static extern int NtSetTimerResolution(uint desiredResolution, [MarshalAs(UnmanagedType.U1)] bool setResolution, out uint currentResolution);

        /// <summary>
        /// Requests 0.5 ms when enabled and releases the request when not; detail gives the
        /// resolution in force afterwards.
        /// </summary>
        public static bool Set(bool enable, out string detail)
        {
            try
            {
                uint current;
                int status = NtSetTimerResolution(5000, enable, out current);
                if (status != 0)
                {
                    detail = "Windows rechazó el cambio de resolución del temporizador (0x" + status.ToString("X8") + ").";
                    return false;
                }
                detail = "Resolución del temporizador: " + (current / 10000.0).ToString("0.###") + " ms";
                Log.Write("TimerRes " + (enable ? "on" : "off") + ": " + detail);
                return true;
            }
            catch (Exception ex)
            {
                detail = "No se pudo cambiar la resolución del temporizador: " + ex.Message;
                Log.Error("TimerRes", ex);
                return false;
            }
        }
    }
}
