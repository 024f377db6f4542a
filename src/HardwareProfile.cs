using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Garrinia
{
    /// <summary>
    /// Puntuación orientativa del equipo para las estimaciones de FPS y los presets. Referencia:
    /// una RTX 3050 puntúa 52 y un Ryzen 5 5600G de 12 hilos 78; el hardware desconocido queda en
    /// un valor medio.
    /// </summary>
    internal class HardwareProfile
    {
        // First matching pattern wins, so stronger families are listed first.
        static readonly string[,] GpuTable =
        {
            { @"RTX\s*(4080|4090|5070|5080|5090)|RX\s*79\d0", "100" },
            { @"RTX\s*(3080|3090|4070)|RX\s*(6800|6900|6950|7800|9070)", "88" },
            { @"RTX\s*(3060|3070|4060|5060)|RX\s*(6600|6650|6700|6750|7600|7700)|Arc\s*A7", "70" },
            { @"RTX\s*(2060|2070|2080|3050)|GTX\s*1660|GTX\s*1080|RX\s*(5600|5700|6500)|Arc\s*A[35]", "52" },
            { @"GTX\s*(1050|1060|1070|1650)|RX\s*(470|480|570|580|590)", "38" },
            { @"Radeon\(TM\)\s*Graphics|Radeon\s*Vega|Iris|780M|680M", "24" },
            { @"UHD|HD\s*Graphics|Intel", "14" }
        };

        static readonly string[,] CpuTable =
        {
            { @"Ryzen\s*[79]\s*[5-9]\d{3}|i[79]-1[2-4]\d{3}|Core\s*Ultra\s*[79]", "95" },
            { @"Ryzen\s*5\s*[5-9]\d{3}|Ryzen\s*[79]\s*3\d{3}|i5-1[2-4]\d{3}|i[79]-1[01]\d{3}|Core\s*Ultra\s*5", "78" },
            { @"Ryzen\s*[35]\s*[2-4]\d{3}|Ryzen\s*3\s*[5-9]\d{3}|i[3-9]-(8|9|10|11)\d{3}|i3-1[2-4]\d{3}", "62" },
            { @"Ryzen|i[3-9]-[4-7]\d{3}", "45" },
            { @"Celeron|Pentium|Athlon|Atom|FX-|i[3-7]-[23]\d{3}", "25" }
        };

        public int CpuScore, GpuScore;
        public long RamMb;
        public int Tier;
        public string TierLabel, Summary;

        public static HardwareProfile Detect()
        {
            string cpu = Sys.CpuName;
            List<string> gpus = Sys.GpuNames;
            HardwareProfile hw = new HardwareProfile();
            // An unknown CPU is scored by its thread count: 12 threads give the reference 78.
            hw.CpuScore = Score(CpuTable, new List<string> { cpu }, Math.Max(20, Math.Min(90, 30 + 4 * Environment.ProcessorCount)));
            hw.GpuScore = Score(GpuTable, gpus, 45);
            hw.RamMb = Sys.RamMb;
            // The GPU weighs more than the CPU; the reference (52, 78) gives 62.4, tier 3.
            double mix = hw.GpuScore * 0.6 + hw.CpuScore * 0.4;
            hw.Tier = mix >= 80 ? 4 : mix >= 55 ? 3 : mix >= 35 ? 2 : 1;
            hw.TierLabel = new[] { "", "Básico", "Medio", "Alto", "Entusiasta" }[hw.Tier];
            hw.Summary = cpu + " + " + (gpus.Count == 0 ? "GPU desconocida" : string.Join(" + ", gpus.ToArray())) +
                " + " + Math.Round(hw.RamMb / 1024.0) + " GB RAM";
            return hw;
        }

        /// <summary>
        /// The best score among the names; names that match no pattern count as unknown.
        /// </summary>
        static int Score(string[,] table, List<string> names, int unknown)
        {
            int best = -1;
            foreach (string name in names)
            {
                int score = unknown;
                for (int i = 0; i < table.GetLength(0); i++)
                    if (Regex.IsMatch(name ?? "", table[i, 0], RegexOptions.IgnoreCase)) { score = int.Parse(table[i, 1]); break; }
                best = Math.Max(best, score);
            }
            return best < 0 ? unknown : best;
        }

        public Dictionary<string, object> ToUi()
        {
            return new Dictionary<string, object>
            {
                { "cpuScore", CpuScore },
                { "gpuScore", GpuScore },
                { "ramMb", RamMb },
                { "tier", Tier },
                { "tierLabel", TierLabel },
                { "summary", Summary }
            };
        }
    }
}
