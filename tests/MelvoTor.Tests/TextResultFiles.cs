using System.Collections.Generic;
using System.IO;

namespace MelvoTor.Tests
{
    /// <summary>Writes tab-delimited text result files for the tests.</summary>
    public static class TextResultFiles
    {
        /// <summary>The header: sample columns up to Output, then the groups Q, C, Fe and Q, C, Cu.</summary>
        public const string Header = "Type\tName\tDate\tTime\tMethod\tGrade ID\tOutput\tQ\tC\tFe\tQ\tC\tCu";

        /// <summary>A data line under <see cref="Header"/>, dated 2024-01-02 10:00:00.</summary>
        public static string Line(string type, string name, string fe, string cu)
        {
            return string.Join("\t", type, name, "2024-01-02", "10:00:00", "Steel", "G1", "Printer", "ok", "cal", fe, "ok", "cal", cu);
        }

        /// <summary>
        /// Writes a text result file: line 1 the header, then for each sample name two "Single" lines
        /// and one "Ave" line. The k-th sample's (0-based) Fe results are 10k+1, 10k+3 and (Ave) 10k+2;
        /// its Cu results are those plus 0.5. So its Ave line has LinePos 4 + 3k in a file browsed on
        /// its own.
        /// </summary>
        public static void Write(string path, params string[] sampleNames)
        {
            var lines = new List<string> { Header };
            for (int k = 0; k < sampleNames.Length; k++)
            {
                foreach (int r in new[] { 1, 3, 2 })
                {
                    double fe = 10 * k + r;
                    lines.Add(Line(r == 2 ? "Ave" : "Single", sampleNames[k], fe.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                        (fe + 0.5).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)));
                }
            }
            File.WriteAllLines(path, lines);
        }
    }
}
