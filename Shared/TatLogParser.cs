/*
 * Loads a comma-separated TAT log into memory and serves typed reads by column name. Extension
 * methods check the required headers and copy power-limit settings into a PowerSetting. Every
 * constructor passes the bytes to ProcessContent, which maps trimmed header names to field
 * positions, skips the line after the header and keeps only rows with the header's field count.
 * The Get readers convert a whole column, while the GetOne readers read only the row at
 * SingleValueRowIndex. TatColumnAttribute marks the header properties of TatLogParserExt, so
 * ValidateRequiredColumn finds them by reflection either as exact names or as regular expressions.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using Intel.Cysafen.Dppa.Contract;

namespace Intel.Cysafen.Dppa.Shared
{
    public class TatLogParser : IDisposable
    {
        /// <summary>
        /// Maps a header name to its zero-based field position. When a name repeats, only its first
        /// position is kept.
        /// </summary>
        private Dictionary<string, int> ColumnIndex = new Dictionary<string, int>();
        /// <summary>
        /// Kept data rows as split fields, each with exactly as many fields as the header.
        /// </summary>
        private List<string[]> Content = new List<string[]>();
        private bool disposedValue;
        public IEnumerable<string> AvailableColumns => ColumnIndex.Keys;

        public TatLogParser(byte[] data)
        {
            ProcessContent(data);
        }

        /// <summary>
        /// Reads from the start whatever the stream's current position is, and sizes the buffer by
        /// the stream's total Length.
        /// </summary>
        private static byte[] GetData(Stream logStream)
        {
            logStream.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[logStream.Length];
            logStream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        public TatLogParser(FileStream logStream)
        {
            ProcessContent(GetData(logStream));
        }

        public TatLogParser(String path)
        {
            // Paths that are reparse points, such as symbolic links or junctions, are refused
            // before the file is opened.
            if (Utilities.IsSymbolic(path))
            {
                throw new ArgumentException("Symbolic check failed: " + path);
            }

            // FileShare.ReadWrite lets the log be read while another process still has it open for
            // writing.
            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                ProcessContent(GetData(fileStream));
            }
        }

        private void ProcessContent(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                ProcessContent(stream);
            }
        }

        private void ProcessContent(MemoryStream stream)
        {
            // ISO-8859-1 maps each byte to exactly one character, so no byte sequence fails to
            // decode.
            using (StreamReader reader = new StreamReader(stream, Encoding.GetEncoding(TatLogParserExt.LogEncoding)))
            {
                // Needs at least one line. On empty input ReadLine returns null and Split throws
                // NullReferenceException. Quoting is not handled, so a comma inside a field splits
                // that field.
                var columns = reader.ReadLine().Split(',');
                int expectedColumns = columns.Length;
                for (int i = 0; i < columns.Length; ++i)
                {
                    // Only header names are trimmed; data fields keep their spaces. Example: the
                    // header "Time, Power" gives the keys "Time" and "Power".
                    var column = columns[i].Trim();
                    if (!ColumnIndex.ContainsKey(column))
                    {
                        ColumnIndex.Add(column, i);
                    }
                }

                // The second line is discarded without being checked.
                reader.ReadLine();
                for (String line; (line = reader.ReadLine()) != null;)
                {
                    columns = line.Split(',');
                    // Rows with any other field count are dropped silently, and row indices count
                    // kept rows only. This includes blank lines, which split into one field,
                    // unless the header itself has one column.
                    if (columns.Length == expectedColumns)
                    {
                        Content.Add(columns);
                    }
                }
            }
        }

        /// <summary>
        /// Shared lookup for every reader. An unknown name raises KeyNotFoundException naming the
        /// column.
        /// </summary>
        private int CheckAndGetColumnIndex(String column)
        {
            if (!ColumnIndex.ContainsKey(column))
            {
                throw new KeyNotFoundException(string.Format("Cannot find the corresponding column '{0}'", column));
            }

            return ColumnIndex[column];
        }

        /// <summary>
        /// Unparseable cells become null, so callers can tell a missing value from zero. Example:
        /// "12.5" gives 12.5, "" or "N/A" gives null, and " 3e2 " gives 300 because Float allows
        /// surrounding whitespace and exponents.
        /// </summary>
        public double?[] GetNumericFiltered(String column)
        {
            var columnIndex = CheckAndGetColumnIndex(column);

            double?[] ret = new double?[Content.Count];
            for (var i = 0; i < ret.Length; ++i)
            {
                double value;
                if (!double.TryParse(Content[i][columnIndex], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
                {
                    ret[i] = null;
                }
                else
                {
                    ret[i] = value;
                }
            }

            return ret;
        }

        /// <summary>
        /// Parses like GetNumericFiltered, except an unparseable cell yields 0, which looks the
        /// same as a real zero.
        /// </summary>
        public double[] GetNumeric(String column)
        {
            var columnIndex = CheckAndGetColumnIndex(column);

            double[] ret = new double[Content.Count];
            for (var i = 0; i < ret.Length; ++i)
            {
                double value;
                if (!double.TryParse(Content[i][columnIndex], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
                {
                    value = 0;
                }

                ret[i] = value;
            }

            return ret;
        }

        /// <summary>
        /// Reads only the kept row at SingleValueRowIndex. If there are fewer than five kept rows,
        /// the List indexer throws ArgumentOutOfRangeException.
        /// </summary>
        public double GetOneNumeric(String column)
        {
            var columnIndex = CheckAndGetColumnIndex(column);

            double value;
            if (!double.TryParse(Content[TatLogParserExt.SingleValueRowIndex][columnIndex], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
            {
                value = 0;
            }

            return value;
        }

        /// <summary>
        /// Exact, case-sensitive match: "Yes" and "1" are true, while "yes", "True" and " 1" are
        /// false.
        /// </summary>
        private bool ParseBoolean(string value)
        {
            return value == "Yes" || value == "1";
        }

        public bool[] GetBoolean(String column)
        {
            var columnIndex = CheckAndGetColumnIndex(column);

            bool[] ret = new bool[Content.Count];
            for (var i = 0; i < ret.Length; ++i)
            {
                ret[i] = ParseBoolean(Content[i][columnIndex]);
            }

            return ret;
        }

        public bool GetOneBoolean(String column)
        {
            var columnIndex = CheckAndGetColumnIndex(column);

            return ParseBoolean(Content[TatLogParserExt.SingleValueRowIndex][columnIndex]);
        }

        /// <summary>
        /// Returns the raw, untrimmed fields in row order.
        /// </summary>
        public string[] GetString(String column)
        {
            var columnIndex = CheckAndGetColumnIndex(column);

            string[] ret = new string[Content.Count];
            for (var i = 0; i < ret.Length; ++i)
            {
                ret[i] = Content[i][columnIndex];
            }

            return ret;
        }

        public string GetOneString(String column)
        {
            var columnIndex = CheckAndGetColumnIndex(column);

            return Content[TatLogParserExt.SingleValueRowIndex][columnIndex];
        }

        #region IDisposable Support
        /// <summary>
        /// After disposal both collections are null, so any later read, AvailableColumns included,
        /// throws NullReferenceException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Content.Clear();
                    ColumnIndex.Clear();
                }

                Content = null;
                ColumnIndex = null;
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }

    /// <summary>
    /// Marks a TatLogParserExt property as a required header. Without arguments, the property value
    /// is the exact column name; with a pattern, any column matching it meets the requirement.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    class TatColumnAttribute : Attribute
    {
        internal Regex Pattern { get; private set; }
        internal bool IsPattern => Pattern != null;

        internal TatColumnAttribute()
        {

        }

        internal TatColumnAttribute(string matchPattern)
        {
            // The regex is not anchored, so IsMatch also accepts names that only contain a match.
            Pattern = new Regex(matchPattern);
        }
    }

    public static class TatLogParserExt
    {
        /// <summary>
        /// Index into the kept data rows, meaning the fifth row after the skipped line. All GetOne
        /// readers use it.
        /// </summary>
        internal static int SingleValueRowIndex => 4;
        /// <summary>
        /// Encoding name passed to Encoding.GetEncoding when the log is read.
        /// </summary>
        internal static string LogEncoding => "iso-8859-1";

        [TatColumn]
        public static String HeaderMsrPl1Enable => "Turbo Parameters-MSR Power Limit_1 Enabled";

        [TatColumn]
        public static String HeaderMsrPl1 => "Turbo Parameters-MSR Power Limit_1 Power(Watts)";

        [TatColumn]
        public static String HeaderMsrTau => "Turbo Parameters-MSR Power Limit_1 Time(Seconds)";

        [TatColumn]
        public static String HeaderMsrPl2Enable => "Turbo Parameters-MSR Power Limit_2 Enabled";

        [TatColumn]
        public static String HeaderMsrPl2 => "Turbo Parameters-MSR Power Limit_2 Power(Watts)";

        [TatColumn]
        public static String HeaderMmioPl1Enable => "Turbo Parameters-MMIO Power Limit_1 Enabled";

        [TatColumn]
        public static String HeaderMmioPl1 => "Turbo Parameters-MMIO Power Limit_1 Power(Watts)";

        [TatColumn]
        public static String HeaderMmioTau => "Turbo Parameters-MMIO Power Limit_1 Time(Seconds)";

        [TatColumn]
        public static String HeaderMmioPl2Enable => "Turbo Parameters-MMIO Power Limit_2 Enabled";

        [TatColumn]
        public static String HeaderMmioPl2 => "Turbo Parameters-MMIO Power Limit_2 Power(Watts)";

        [TatColumn]
        public static String HeaderPeciPl1Enable => "Turbo Parameters-PECI Pkg Power Limit_1 Enabled";

        [TatColumn]
        public static String HeaderPeciPl1 => "Turbo Parameters-PECI Pkg Power Limit_1 Power(Watts)";

        [TatColumn]
        public static String HeaderPeciTau => "Turbo Parameters-PECI Pkg Power Limit_1 Time(Seconds)";

        [TatColumn]
        public static String HeaderPeciPl2Enable => "Turbo Parameters-PECI Pkg Power Limit_2 Enabled";

        [TatColumn]
        public static String HeaderPeciPl2 => "Turbo Parameters-PECI Pkg Power Limit_2 Power(Watts)";

        [TatColumn]
        public static String HeaderPackagePower => "Power-Package Power(Watts)";

        [TatColumn]
        public static String HeaderCpuTemperature => "Miscellaneous-MSR Package Temperature(Degree C)";

        [TatColumn]
        public static String HeaderTccOffset => "Miscellaneous-TCC Offset Temperature(Degree C)";

        [TatColumn]
        public static String HeaderPhidgetAmbient => "Phidget-1-Ambient Temperature(Degree-C)";

        /// <summary>
        /// The attribute pattern accepts channels 1 to 4. The property value is a format string
        /// whose {0} takes the channel.
        /// </summary>
        [TatColumn(@"Phidget\-1\-Thermocouple\-[1234]\(Degree\-C\)")]
        public static String HeaderPhidgetChannel => "Phidget-1-Thermocouple-{0}(Degree-C)";

        /// <summary>
        /// Used here only as a pattern. ValidateRequiredColumn leaves it out when hasDptf is false.
        /// </summary>
        [TatColumn(@"[\w\d]+\-temp\(Degree C\)")]
        public static String HeaderParticipantTemperature => "{0}-temp(Degree C)";

        /// <summary>
        /// Throws InvalidDataException unless every literal header is present and each pattern is
        /// matched by some column.
        /// </summary>
        public static void ValidateRequiredColumn(this TatLogParser analyzer, bool hasDptf = true)
        {
            List<string> requiredColumnList = new List<string>();
            List<Regex> requiredPatternList = new List<Regex>();
            // Properties are found by reflection, so any new [TatColumn] property here becomes
            // required with no other change.
            foreach (var property in typeof (TatLogParserExt).GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                var headerAttr = property.GetCustomAttribute<TatColumnAttribute>();
                if (headerAttr != null)
                {
                    if (headerAttr.IsPattern)
                    {
                        if (hasDptf || property.Name != nameof(HeaderParticipantTemperature))
                        {
                            requiredPatternList.Add(headerAttr.Pattern);
                        }
                    }
                    else
                    {
                        // A literal header name is read by invoking the static getter with no
                        // target.
                        requiredColumnList.Add(property.GetMethod.Invoke(null, null) as string);
                    }
                }
            }

            foreach (var column in analyzer.AvailableColumns)
            {
                // A column that matches a literal name is not tested against the patterns. Remove
                // takes out one occurrence, so a repeated header counts only once.
                if (requiredColumnList.Contains(column))
                {
                    requiredColumnList.Remove(column);
                }
                else
                {
                    // Each column uses up at most the first pending pattern it matches. Example:
                    // "Phidget-1-Thermocouple-2(Degree-C)" removes only the thermocouple pattern.
                    var index = 0;
                    for (; index < requiredPatternList.Count; ++index)
                    {
                        if (requiredPatternList[index].IsMatch(column))
                        {
                            break;
                        }
                    }

                    if (index < requiredPatternList.Count)
                    {
                        requiredPatternList.RemoveAt(index);
                    }
                }
            }

            if (requiredColumnList.Count != 0 || requiredPatternList.Count != 0)
            {
                // Only the first missing item is reported. Literal names come before patterns, and
                // a pattern is shown as its regex text.
                string missingColumn = requiredColumnList.Count != 0 ? requiredColumnList[0] : requiredPatternList[0].ToString();
                throw new InvalidDataException(string.Format("One or more required data column is missing, ex: '{0}' in this Tat log", missingColumn));
            }
        }

        /// <summary>
        /// Each limit is cleared first, then set from row SingleValueRowIndex only when its Enabled
        /// cell reads "Yes" or "1". PL1 and its time window are set together. Example: an MSR PL1
        /// Enabled value of "No" leaves MsrPl1 and MsrTau null even when their cells hold numbers.
        /// </summary>
        public static void OverridePowerSetting(this TatLogParser analyzer, PowerSetting powerSetting)
        {
            powerSetting.MsrPl1 = null;
            powerSetting.MsrTau = null;
            if (analyzer.GetOneBoolean(HeaderMsrPl1Enable))
            {
                powerSetting.MsrPl1 = analyzer.GetOneNumeric(HeaderMsrPl1);
                powerSetting.MsrTau = analyzer.GetOneNumeric(HeaderMsrTau);
            }

            powerSetting.MsrPl2 = null;
            if (analyzer.GetOneBoolean(HeaderMsrPl2Enable))
            {
                powerSetting.MsrPl2 = analyzer.GetOneNumeric(HeaderMsrPl2);
            }

            powerSetting.MmioPl1 = null;
            powerSetting.MmioTau = null;
            if (analyzer.GetOneBoolean(HeaderMmioPl1Enable))
            {
                powerSetting.MmioPl1 = analyzer.GetOneNumeric(HeaderMmioPl1);
                powerSetting.MmioTau = analyzer.GetOneNumeric(HeaderMmioTau);
            }

            powerSetting.MmioPl2 = null;
            if (analyzer.GetOneBoolean(HeaderMmioPl2Enable))
            {
                powerSetting.MmioPl2 = analyzer.GetOneNumeric(HeaderMmioPl2);
            }

            powerSetting.PeciPl1 = null;
            powerSetting.PeciTau = null;
            if (analyzer.GetOneBoolean(HeaderPeciPl1Enable))
            {
                powerSetting.PeciPl1 = analyzer.GetOneNumeric(HeaderPeciPl1);
                powerSetting.PeciTau = analyzer.GetOneNumeric(HeaderPeciTau);
            }

            powerSetting.PeciPl2 = null;
            if (analyzer.GetOneBoolean(HeaderPeciPl2Enable))
            {
                powerSetting.PeciPl2 = analyzer.GetOneNumeric(HeaderPeciPl2);
            }

            // TccOffset is always set, and becomes 0 when its cell does not parse.
            powerSetting.TccOffset = analyzer.GetOneNumeric(HeaderTccOffset);
        }
    }
}
