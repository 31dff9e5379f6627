/*
 * Collects the multi-core render score from every matching line of a Cinebench text log into
 * Content, in line order, and ignores all other lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using System.IO;
using System.Text.RegularExpressions;

namespace Intel.Cysafen.Dppa.Service.Support
{
    class CinebenchLogParser
    {
        internal List<double> Content { get; private set; } = new List<double>();

        internal CinebenchLogParser(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    Regex regex = new Regex(@"Rendering \(Multiple CPU\) : ([\d.]+) pts");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Match match = regex.Match(line);
                        // Parsing uses the invariant culture, so '812.34' reads as 812.34 under
                        // any locale. A capture such as '1.2.3' makes Double.Parse throw
                        // FormatException out of the constructor.
                        if (match.Success)
                            Content.Add(Double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture));
                    }
                }
            }
        }
    }
}
