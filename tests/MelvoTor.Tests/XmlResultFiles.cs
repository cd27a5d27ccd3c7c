using System.Globalization;
using System.IO;
using System.Text;

namespace MelvoTor.Tests
{
    /// <summary>
    /// Writes small XML result files in the layouts the readers parse. Values: replicate i gives
    /// Fe = 10*i + 0.5 and Cu = i + 0.25; statistics give their means.
    /// </summary>
    public static class XmlResultFiles
    {
        /// <summary>
        /// A format-3 file with one SampleResult named sampleName and elements Fe and Cu.
        /// replicates == 1: one MeasurementReplicate (Type reads "Single"); replicates >= 2: that
        /// many replicates plus MeasurementStatistics (Type reads "Average").
        /// </summary>
        public static void WriteV3(string path, string sampleName, int replicates)
        {
            WriteV3(path, sampleName, replicates, "");
        }

        /// <summary>As WriteV3, with sampleIds as the inner XML of SampleIDs (see SampleId, CamPic).</summary>
        public static void WriteV3(string path, string sampleName, int replicates, string sampleIds)
        {
            WriteV3Samples(path, SampleResult(sampleName, replicates, sampleIds));
        }

        /// <summary>A format-3 file holding the given SampleResult fragments.</summary>
        public static void WriteV3Samples(string path, params string[] sampleResults)
        {
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<SampleResults XMLVersion=\"3.0\">\n"
                + string.Concat(sampleResults) + "</SampleResults>\n");
        }

        /// <summary>One format-3 SampleResult element, laid out as WriteV3 describes.</summary>
        public static string SampleResult(string sampleName, int replicates, string sampleIds)
        {
            StringBuilder x = new StringBuilder();
            x.AppendFormat("<SampleResult Name=\"{0}\" Type=\"Unknown\">\n", sampleName);
            if (!string.IsNullOrEmpty(sampleIds))
                x.Append("  <SampleIDs>").Append(sampleIds).Append("</SampleIDs>\n");
            x.AppendFormat("  <MeasurementReplicates Count=\"{0}\">\n", replicates);
            for (int i = 1; i <= replicates; i++)
                x.AppendFormat("    <MeasurementReplicate No=\"{0}\" MeasureDateTime=\"2020-01-02T03:04:05\">{1}</MeasurementReplicate>\n",
                    i, V3Measurement(Fe(i), Cu(i)));
            x.Append("  </MeasurementReplicates>\n");
            if (replicates >= 2)
                x.AppendFormat("  <MeasurementStatistics>{0}</MeasurementStatistics>\n", V3Measurement(MeanFe(replicates), MeanCu(replicates)));
            return x.Append("</SampleResult>\n").ToString();
        }

        /// <summary>A SampleID fragment for the SampleIDs of WriteV3.</summary>
        public static string SampleId(string name, string value, bool enabled)
        {
            return string.Format("<SampleID><IDName>{0}</IDName><IDValue>{1}</IDValue><Format><Enabled>{2}</Enabled></Format></SampleID>",
                name, value, enabled ? "True" : "False");
        }

        /// <summary>A CamPic fragment naming a picture file, for the SampleIDs of WriteV3.</summary>
        public static string CamPic(string name)
        {
            return "<CamPic><Name>" + name + "</Name></CamPic>";
        }

        /// <summary>
        /// A format-1 file: one Result with Sample (User "ann|2"), Measurements of that many
        /// replicates of Fe and Cu, and Statistics holding only statElements (none: no Statistics);
        /// the statistics Measurement carries a UserInput SampleID Lot = L7.
        /// </summary>
        public static void WriteV1(string path, string sampleName, int replicates, params string[] statElements)
        {
            StringBuilder x = new StringBuilder("<?xml version=\"1.0\"?>\n<Result>\n");
            x.AppendFormat("<Sample Name=\"{0}\" User=\"ann|2\"></Sample>\n<Measurements Count=\"{1}\">\n", sampleName, replicates);
            for (int i = 1; i <= replicates; i++)
                x.AppendFormat("<Measurement ID=\"{0}\">{1}{2}</Measurement>\n", i, V1Values("Fe", Fe(i)), V1Values("Cu", Cu(i)));
            x.Append("</Measurements>\n");
            if (statElements.Length > 0)
                x.Append("<Statistics><Measurement ID=\"0\" Type=\"Average\">");
            x.Append("<SampleIDs><SampleID Name=\"Lot\" Value=\"L7\" Type=\"UserInput\"/></SampleIDs>");
            foreach (string e in statElements)
                x.Append(V1Values(e, e == "Fe" ? MeanFe(replicates) : MeanCu(replicates)));
            if (statElements.Length > 0)
                x.Append("</Measurement></Statistics>\n");
            File.WriteAllText(path, x.Append("</Result>\n").ToString());
        }

        public static double Fe(int i) { return 10 * i + 0.5; }
        public static double Cu(int i) { return i + 0.25; }
        public static double MeanFe(int n) { return 5 * (n + 1) + 0.5; }
        public static double MeanCu(int n) { return (n + 1) / 2.0 + 0.25; }

        static string Num(double v) { return v.ToString(CultureInfo.InvariantCulture); }

        static string V3Measurement(double fe, double cu)
        {
            return "<Measurement><Elements>" + V3Element("Fe", fe) + V3Element("Cu", cu) + "</Elements></Measurement>";
        }

        static string V3Element(string name, double value)
        {
            return string.Format("<Element ElementName=\"{0}\"><ElementResult StatType=\"None\" Unit=\"%\"><ResultValue>{1}</ResultValue></ElementResult></Element>",
                name, Num(value));
        }

        static string V1Values(string name, double value)
        {
            return string.Format("<ResultValues IDName=\"{0}\"><ResultValue Type=\"Conc\" Unit=\"%\">{1}</ResultValue></ResultValues>", name, Num(value));
        }
    }
}
