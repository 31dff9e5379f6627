/*
 * Make builds each column as a header name with a function of the row index t, which the constants
 * treat as seconds. It then writes the header, a unit row and Rows data rows as Latin-1 bytes. The
 * omit parameter drops one column by its exact name, which lets tests feed logs that lack a
 * required column. A call with the same arguments produces the same bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Intel.Cysafen.Dppa.Tests
{
    // Writes a TAT log of a thermal test: idle until IdleSecond, then a workload held at pl1.
    // Skin (thermocouple 1) and sensor temperatures ramp up by pl1 and settle; the CPU hits TCC when asked.
    public static class TatLog
    {
        /// <summary>
        /// This is the first row of the workload. Uploads pass it as the idle length, and the
        /// analysis is expected to report it as the workload start index.
        /// </summary>
        public const int IdleSecond = 300;
        /// <summary>
        /// 3000 rows leave 2700 workload rows after the 300 idle ones.
        /// </summary>
        public const int Rows = 3000;
        public const double Pl2 = 25;
        /// <summary>
        /// With hitTcc set, the CPU temperature becomes 100 - 5 + 1 = 96.
        /// </summary>
        public const double TccOffset = 5;
        public const string Participant = "SEN1";
        /// <summary>
        /// These channel numbers go into the thermocouple column names and are also passed to
        /// uploads, so the two must match.
        /// </summary>
        public const int SkinChannel = 1;
        public const int AmbientChannel = 2;
        public static readonly Encoding Encoding = Encoding.GetEncoding("iso-8859-1");

        public static byte[] Make(double pl1, bool hitTcc, double testTemperature = 25, string omit = null, double sensorIdle = 40)
        {
            var columns = new List<KeyValuePair<string, Func<int, object>>>();
            Action<string, Func<int, object>> add = (name, value) => columns.Add(new KeyValuePair<string, Func<int, object>>(name, value));
            // The ramp is zero before IdleSecond, then rises linearly to `rise` over `seconds` and
            // stays there. For example, at t = 600 with seconds 600 and rise 15, it gives 15 ×
            // min(1, 300/600) = 7.5.
            Func<int, double, double, double> ramp = (t, seconds, rise) => t < IdleSecond ? 0 : rise * Math.Min(1, (t - IdleSecond) / seconds);
            foreach (var limit in new[] { "MSR Power Limit", "MMIO Power Limit" })
            {
                add("Turbo Parameters-" + limit + "_1 Enabled", t => "Yes");
                add("Turbo Parameters-" + limit + "_1 Power(Watts)", t => pl1);
                add("Turbo Parameters-" + limit + "_1 Time(Seconds)", t => 28);
                add("Turbo Parameters-" + limit + "_2 Enabled", t => "Yes");
                add("Turbo Parameters-" + limit + "_2 Power(Watts)", t => Pl2);
            }
            add("Turbo Parameters-PECI Pkg Power Limit_1 Enabled", t => "No");
            add("Turbo Parameters-PECI Pkg Power Limit_1 Power(Watts)", t => 0);
            add("Turbo Parameters-PECI Pkg Power Limit_1 Time(Seconds)", t => 0);
            add("Turbo Parameters-PECI Pkg Power Limit_2 Enabled", t => "No");
            add("Turbo Parameters-PECI Pkg Power Limit_2 Power(Watts)", t => 0);
            add("Power-Package Power(Watts)", t => t < IdleSecond ? 2 : pl1);
            // The CPU reads 45 while idle, and 96 or 80 under load depending on hitTcc.
            Func<int, object> cpu = t => t < IdleSecond ? 45 : hitTcc ? 100 - TccOffset + 1 : 80;
            add("Miscellaneous-MSR Package Temperature(Degree C)", cpu);
            add("Miscellaneous-TCC Offset Temperature(Degree C)", t => TccOffset);
            add("Phidget-1-Ambient Temperature(Degree-C)", t => 25);
            // The skin starts at 30 and reaches 30 + pl1 600 s into the workload, which gives 45
            // at 15 W.
            add("Phidget-1-Thermocouple-" + SkinChannel + "(Degree-C)", t => 30 + ramp(t, 600, pl1));
            add("Phidget-1-Thermocouple-" + AmbientChannel + "(Degree-C)", t => testTemperature);
            add("TCPU-PKG-temp(Degree C)", cpu);
            // The sensor reaches sensorIdle + pl1 300 s into the workload, which gives 55 at 15 W
            // with the default idle of 40.
            add(Participant + "-temp(Degree C)", t => sensorIdle + ramp(t, 300, pl1));
            // a column that nothing reads, noisy as real readings are: the compressed log is over 16 KB
            var noise = new Random(1);
            // The fixed seed of 1, created afresh on each call, gives every log the same noise.
            add("Power-IA Power(Watts)", t => noise.NextDouble());
            // With omit left null, nothing is removed, since no column name is null.
            columns.RemoveAll(c => c.Key == omit);

            var log = new StringBuilder();
            log.AppendLine(string.Join(",", columns.Select(c => c.Key)));
            // This row of "unit" cells is the row the parser skips after the header.
            log.AppendLine(string.Join(",", columns.Select(c => "unit")));
            for (int t = 0; t < Rows; t++)
                log.AppendLine(string.Join(",", columns.Select(c => Convert.ToString(c.Value(t), CultureInfo.InvariantCulture))));
            return Encoding.GetBytes(log.ToString());
        }
    }
}
