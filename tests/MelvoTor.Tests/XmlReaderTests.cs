/*
 * These tests check the XML result-file reader SampleXMLFileSess in its browse and session modes,
 * in the way BSTSamplesFile drives it, against files that XmlResultFiles writes into a temporary
 * folder. The Session and Browse helpers run the reader into a fresh DataSet, Rows and Elements
 * flatten its tables for assertions, and AssertSinglesLinked checks that every Singles row points
 * back to the right Elements and Samples rows. The cases cover both file formats (3 and 1),
 * element selection and order, camera pictures, a decimal-comma culture, two files read through
 * one reader, and input that is not in either format.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using MelvoTor.Data;
using PeldaRel.Data;
using Topos.TPDataTier;
using Xunit;

namespace MelvoTor.Tests
{
    /// <summary>The XML result-file readers, through SampleXMLFileSess as BSTSamplesFile uses it.</summary>
    public class XmlReaderTests
    {
        /// <summary>
        /// One reader, built on the folder of the first path, reads every file into one shared
        /// DataSet: each file is named through SetFilename before GetSessionData, so later files
        /// add their rows beside the earlier ones, which the two-file test relies on.
        /// </summary>
        static DataSet Session(FileParams fp, params string[] paths)
        {
            // As BSTSamplesFile.GetData: one reader (made on the folder) for all files, one DataSet.
            DataSet ds = new DataSet();
            SampleXMLFileSess reader = new SampleXMLFileSess(Path.GetDirectoryName(paths[0]));
            foreach (string path in paths)
            {
                reader.SetFilename = path;
                reader.GetSessionData(ds, fp);
            }
            return ds;
        }

        /// <summary>
        /// The browse counterpart of Session reads a single file, so each test can expect the same
        /// rows from both modes where the two should agree.
        /// </summary>
        static DataSet Browse(FileParams fp, string path)
        {
            DataSet ds = new DataSet();
            SampleXMLFileSess reader = new SampleXMLFileSess(Path.GetDirectoryName(path));
            reader.SetFilename = path;
            reader.GetBrowserData(ds, fp);
            return ds;
        }

        /// <summary>
        /// DataSet.Tables returns null for an unknown table name, so asking for a table the reader
        /// did not create fails the test with an exception here.
        /// </summary>
        static DataRow[] Rows(DataSet ds, string table)
        {
            return ds.Tables[table].Rows.Cast<DataRow>().ToArray();
        }

        /// <summary>
        /// The element names are joined in row order, for example "Fe,Cu", so one string comparison
        /// checks both which elements were kept and their order.
        /// </summary>
        static string Elements(DataSet ds)
        {
            return string.Join(",", Rows(ds, "Elements").Select(r => r["Element"]));
        }

        /// <summary>Every Singles row points at the Elements row of its element, numbered 1..n in file order.</summary>
        static void AssertSinglesLinked(DataSet ds, int replicates, params string[] elements)
        {
            DataRow[] singles = Rows(ds, "Singles");
            // The Singles table must hold one row per replicate per element; 3 replicates of Fe
            // and Cu give 6 rows.
            Assert.Equal(replicates * elements.Length, singles.Length);
            foreach (string name in elements)
            {
                // Single throws if the element is missing from Elements or appears twice, so this
                // also checks that each element has exactly one Elements row.
                DataRow elem = Rows(ds, "Elements").Single(r => (string)r["Element"] == name);
                DataRow[] reps = singles.Where(r => (string)r["Element"] == name).ToArray();
                // SingleNum must run 1..n in row order for each element, and the result check
                // below depends on that order.
                Assert.Equal(Enumerable.Range(1, replicates), reps.Select(r => (int)r["SingleNum"]));
                Assert.All(reps, r => Assert.Equal(elem["ElementsID"], r["ElementsID"]));
                Assert.All(reps, r => Assert.Equal(elem["SamplesID"], r["SamplesID"]));
                // Replicate i is compared by position with the generator's value; for example the
                // second Fe replicate is Fe(2) = 20.5 and the second Cu replicate is Cu(2) = 2.25.
                for (int i = 1; i <= replicates; i++)
                    Assert.Equal(name == "Fe" ? XmlResultFiles.Fe(i) : XmlResultFiles.Cu(i), (double)reps[i - 1]["Result"]);
            }
        }

        /// <summary>
        /// A three-replicate format-3 file is expected to give the same Samples, Elements and
        /// Singles rows whether it is browsed or read as a session.
        /// </summary>
        [Fact]
        public void V3_BrowseAndSession_LoadSampleElementsAndLinkedSingles()
        {
            using (TempDir dir = new TempDir())
            {
                string path = dir.File("run1.xml");
                XmlResultFiles.WriteV3(path, "S1", 3);
                foreach (DataSet ds in new[] { Browse(new FileParams(), path), Session(new FileParams(), path) })
                {
                    DataRow spl = Rows(ds, "Samples").Single();
                    Assert.Equal("S1", spl["Name"]);
                    Assert.Equal("Average", spl["Type"]);
                    Assert.Equal("run1.xml", spl["Filename"]);
                    Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), spl["DateTime"]);
                    Assert.Equal("Fe,Cu", Elements(ds));
                    Assert.All(Rows(ds, "Elements"), r => Assert.Equal(spl["SamplesID"], r["SamplesID"]));
                    // The Elements results are the statistics means: MeanFe(3) = 20.5, the mean of
                    // 10.5, 20.5 and 30.5, and MeanCu(3) = 2.25.
                    Assert.Equal(new[] { XmlResultFiles.MeanFe(3), XmlResultFiles.MeanCu(3) }, Rows(ds, "Elements").Select(r => (double)r["Result"]));
                    AssertSinglesLinked(ds, 3, "Fe", "Cu");
                }
            }
        }

        /// <summary>
        /// With a single replicate the file has no MeasurementStatistics, so the Elements results
        /// come from that replicate itself, for example Fe(1) = 10.5.
        /// </summary>
        [Fact]
        public void V3_OneReplicate_IsASingleSampleWithElementRowsAndNoSingles()
        {
            using (TempDir dir = new TempDir())
            {
                string path = dir.File("one.xml");
                XmlResultFiles.WriteV3(path, "S1", 1);
                DataSet ds = Session(new FileParams(), path);
                Assert.Equal("Single", Rows(ds, "Samples").Single()["Type"]);
                Assert.Equal("Fe,Cu", Elements(ds));
                Assert.Equal(XmlResultFiles.Fe(1), (double)Rows(ds, "Elements")[0]["Result"]);
                Assert.Empty(Rows(ds, "Singles"));
            }
        }

        /// <summary>
        /// The format-1 file measures Fe and Cu but gives a statistic only for Fe, so only Fe may
        /// appear in Elements, and only the two Fe replicates in Singles.
        /// </summary>
        [Fact]
        public void V1_BrowseAndSession_LoadSampleAndLinkSinglesDroppingThoseWithoutStatistics()
        {
            using (TempDir dir = new TempDir())
            {
                string path = dir.File("old.xml");
                // Cu has replicates but no Statistics row: its singles must not stay orphaned.
                XmlResultFiles.WriteV1(path, "S1", 2, "Fe");
                foreach (DataSet ds in new[] { Browse(new FileParams(), path), Session(new FileParams(), path) })
                {
                    DataRow spl = Rows(ds, "Samples").Single();
                    Assert.Equal("S1", spl["Name"]);
                    // The file's User attribute "ann|2" is expected to come out split into
                    // UserName and UserLevel, and Lot comes from the SampleID inside the
                    // statistics Measurement.
                    Assert.Equal("ann", spl["UserName"]);
                    Assert.Equal("2", spl["UserLevel"]);
                    Assert.Equal("Average", spl["Type"]);
                    Assert.Equal("L7", spl["Lot"]);
                    Assert.Equal("old.xml", spl["Filename"]);
                    Assert.Equal("Fe", Elements(ds));
                    Assert.Equal(XmlResultFiles.MeanFe(2), (double)Rows(ds, "Elements")[0]["Result"]);
                    Assert.Equal(spl["SamplesID"], Rows(ds, "Elements")[0]["SamplesID"]);
                    AssertSinglesLinked(ds, 2, "Fe");
                }
            }
        }

        /// <summary>
        /// An enabled sample ID named " Lot No " must become the column Lot_No, with the name
        /// trimmed and its inner space made an underscore, while the value "L 7" keeps its space;
        /// the disabled Heat ID gets no column at all.
        /// </summary>
        [Fact]
        public void V3_SampleIds_EnabledOnesBecomeSampleColumns()
        {
            using (TempDir dir = new TempDir())
            {
                string path = dir.File("ids.xml");
                XmlResultFiles.WriteV3(path, "S1", 2,
                    XmlResultFiles.SampleId(" Lot No ", "L 7", true) + XmlResultFiles.SampleId("Heat", "H9", false));
                DataSet ds = Session(new FileParams(), path);
                DataRow spl = Rows(ds, "Samples").Single();
                Assert.Equal("L 7", spl["Lot_No"]);
                Assert.False(ds.Tables["Samples"].Columns.Contains("Heat"));
            }
        }

        /// <summary>
        /// The picture bytes are expected only in a session read with IncludePictures; a session
        /// without that option, or a browse with it, still sets HasPicture but leaves Picture
        /// absent or null.
        /// </summary>
        [Fact]
        public void V3_CamPic_MarksHasPicture_LoadsPictureOnlyInSessionWithIncludePictures()
        {
            using (TempDir dir = new TempDir())
            {
                string path = dir.File("pic.xml");
                byte[] jpg = { 0xFF, 0xD8, 1, 2, 3 };
                File.WriteAllBytes(dir.File("cam.jpg"), jpg);
                XmlResultFiles.WriteV3(path, "S1", 2, XmlResultFiles.CamPic("cam.jpg"));
                FileParams with = new FileParams { IncludePictures = true };

                DataRow loaded = Rows(Session(with, path), "Samples").Single();
                Assert.True((bool)loaded["HasPicture"]);
                Assert.Equal(jpg, (byte[])loaded["Picture"]);
                foreach (DataSet ds in new[] { Session(new FileParams(), path), Browse(with, path) })
                {
                    DataRow spl = Rows(ds, "Samples").Single();
                    Assert.True((bool)spl["HasPicture"]);
                    Assert.True(!ds.Tables["Samples"].Columns.Contains("Picture") || spl.IsNull("Picture"));
                }
                // A reader that browsed first still loads the pictures asked for in the session.
                SampleXMLFileSess reader = new SampleXMLFileSess(dir.Path);
                reader.SetFilename = path;
                reader.GetBrowserData(new DataSet(), with);
                DataSet session = new DataSet();
                reader.GetSessionData(session, with);
                Assert.Equal(jpg, (byte[])Rows(session, "Samples").Single()["Picture"]);
            }
        }

        [Fact]
        public void ResultsAreReadAlikeUnderACultureWithADecimalComma_BothFormats()
        {
            // The thread culture is switched to one with a decimal comma and restored in the
            // finally block, so later tests on the same thread keep their usual culture.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (TempDir dir = new TempDir())
                {
                    string v3 = dir.File("v3.xml"), v1 = dir.File("v1.xml");
                    XmlResultFiles.WriteV3(v3, "S1", 2);
                    XmlResultFiles.WriteV1(v1, "S1", 2, "Fe", "Cu");
                    // The files store values with invariant formatting, such as 15.5, so both
                    // formats must still give MeanFe(2) = 15.5 under the comma culture.
                    foreach (string path in new[] { v3, v1 })
                        Assert.Equal(XmlResultFiles.MeanFe(2), (double)Rows(Session(new FileParams(), path), "Elements").First(r => (string)r["Element"] == "Fe")["Result"]);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void V3_CamPic_OutsideTheResultFolder_IsNotRead()
        {
            using (TempDir dir = new TempDir())
            {
                // The sibling folder res2 starts with the same text as res, so a path check that
                // only compared the start of the string would accept the picture in it.
                string results = Path.Combine(dir.Path, "res");
                string sibling = Path.Combine(dir.Path, "res2");
                Directory.CreateDirectory(results);
                Directory.CreateDirectory(sibling);
                File.WriteAllBytes(dir.File("up.jpg"), new byte[] { 1 });
                File.WriteAllBytes(Path.Combine(sibling, "sib.jpg"), new byte[] { 2 });
                string path = Path.Combine(results, "pic.xml");
                // The three names reach outside the result folder in different ways: a relative
                // step up, an absolute path in the parent folder, and a relative path into the
                // sibling folder; the same result file is rewritten for each name.
                foreach (string name in new[] { "../up.jpg", dir.File("up.jpg"), "../res2/sib.jpg" })
                {
                    XmlResultFiles.WriteV3(path, "S1", 2, XmlResultFiles.CamPic(name));
                    DataSet ds = Session(new FileParams { IncludePictures = true }, path);
                    DataRow spl = Rows(ds, "Samples").Single();
                    Assert.False((bool)spl["HasPicture"], name);
                    Assert.False(ds.Tables["Samples"].Columns.Contains("Picture"), name);
                }
            }
        }

        [Fact]
        public void Session_AppliesElementSubsetAndOrder_BothFormats()
        {
            using (TempDir dir = new TempDir())
            {
                string v3 = dir.File("v3.xml"), v1 = dir.File("v1.xml");
                XmlResultFiles.WriteV3(v3, "S1", 2);
                XmlResultFiles.WriteV1(v1, "S1", 2, "Fe", "Cu");
                foreach (string path in new[] { v3, v1 })
                {
                    FileParams subset = new FileParams();
                    subset.GetElemSelect.SelectElements("Cu");
                    DataSet ds = Session(subset, path);
                    Assert.Equal("Cu", Elements(ds));
                    AssertSinglesLinked(ds, 2, "Cu");
                    // Browse is expected to ignore the element selection and still list both
                    // elements.
                    Assert.Equal("Fe,Cu", Elements(Browse(subset, path)));

                    FileParams order = new FileParams();
                    order.GetElemOrder.SetOrder("Cu", "Fe");
                    ds = Session(order, path);
                    Assert.Equal("Cu,Fe", Elements(ds));
                    AssertSinglesLinked(ds, 2, "Cu", "Fe");

                    // Selection and order are applied together, so the ordered parameters that now
                    // select only Fe must leave just Fe.
                    order.GetElemSelect.SelectElements("Fe");
                    ds = Session(order, path);
                    Assert.Equal("Fe", Elements(ds));
                    AssertSinglesLinked(ds, 2, "Fe");
                }
            }
        }

        [Fact]
        public void Session_OfTwoFilesThroughOneReader_KeepsEachFilesRows()
        {
            using (TempDir dir = new TempDir())
            {
                string a3 = dir.File("a3.xml"), b3 = dir.File("b3.xml"), a1 = dir.File("a1.xml"), b1 = dir.File("b1.xml");
                XmlResultFiles.WriteV3(a3, "A", 2);
                XmlResultFiles.WriteV3(b3, "B", 2);
                XmlResultFiles.WriteV1(a1, "A", 2, "Fe", "Cu");
                XmlResultFiles.WriteV1(b1, "B", 2, "Fe", "Cu");
                // These files have one replicate each and no Statistics element, the case where
                // element results come only from the replicate.
                string c1 = dir.File("c1.xml"), d1 = dir.File("d1.xml");   // one replicate, no Statistics
                XmlResultFiles.WriteV1(c1, "A", 1);
                XmlResultFiles.WriteV1(d1, "B", 1);
                FileParams order = new FileParams();
                order.GetElemOrder.SetOrder("Cu", "Fe");
                foreach (string[] files in new[] { new[] { a3, b3 }, new[] { a1, b1 }, new[] { c1, d1 } })
                {
                    DataSet ds = Session(order, files);
                    Assert.Equal(new object[] { "A", "B" }, Rows(ds, "Samples").Select(r => r["Name"]));
                    // Rows are expected in file order, A before B, with the element order Cu,Fe
                    // applied to each file separately.
                    Assert.Equal("Cu,Fe,Cu,Fe", Elements(ds));
                }

                // Format 1: Cu replicates without a Cu statistic in the first file are dropped;
                // the second file's Cu replicates must still be numbered 1..2 and linked.
                XmlResultFiles.WriteV1(a1, "A", 2, "Fe");
                // a1 now keeps its 2 Fe replicates but drops its Cu replicates, and b1 keeps 2 of
                // each, so 2 + 4 = 6 Singles rows remain, and the Cu numbering starts again at 1
                // for b1.
                DataSet two = Session(new FileParams(), a1, b1);
                DataRow cu = Rows(two, "Elements").Single(r => (string)r["Element"] == "Cu");
                DataRow[] cuSingles = Rows(two, "Singles").Where(r => (string)r["Element"] == "Cu").ToArray();
                Assert.Equal(new[] { 1, 2 }, cuSingles.Select(r => (int)r["SingleNum"]));
                Assert.All(cuSingles, r => Assert.Equal(cu["ElementsID"], r["ElementsID"]));
                Assert.Equal(6, Rows(two, "Singles").Length);
            }
        }

        [Fact]
        public void NotInTheFormat_EndsInDataTierException()
        {
            using (TempDir dir = new TempDir())
            {
                // One input is tab-delimited text rather than XML, and the other is XML whose
                // Count attribute is not a number.
                string[] bad =
                {
                    "Name\tFe\tCu\nS1\t1.5\t0.5\n",                                 // a text result file
                    "<Result><Measurements Count=\"two\"></Measurements></Result>", // Count not a number
                };
                foreach (string text in bad)
                {
                    string path = dir.File("bad.xml");
                    File.WriteAllText(path, text);
                    DataTierException e = Assert.Throws<DataTierException>(() => Session(new FileParams(), path));
                    // The message must begin with the file path and carry a "Possible Cause" part,
                    // with the parsing error kept as the inner exception; for the XML case it also
                    // names the attribute and its value.
                    Assert.StartsWith("File parsing error. File - " + path + " Line - ", e.Message);
                    Assert.Contains("Possible Cause", e.Message);
                    Assert.NotNull(e.InnerException);
                    if (text.StartsWith("<"))
                        Assert.Contains("Name - 'Count' Value - 'two'", e.Message);
                }
            }
        }
    }
}
