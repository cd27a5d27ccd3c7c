/*
 * Unit tests for SampleFile, the reader of tab-separated text result files, driven without a
 * BSTier. Browse and Load repeat the parameter resets and the per-file loop of the data type,
 * sharing one FileParams, so the line counts and end-of-file positions found while browsing guide
 * the later load. LinePos values run on across files: the second file's lines continue from the
 * first file's last line. Rows and Elements flatten tables into strings for comparison, formatting
 * numbers with the invariant culture. The tests cover singles as samples or repeats, element order
 * and subset, empty results, header-defined columns, errors naming the file, and blank lines.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelvoTor.Data;
using Topos.TPDataTier;
using Xunit;
using static MelvoTor.Tests.TextResultFiles;

namespace MelvoTor.Tests
{
    public class TextReaderTests
    {
        const SampleBrowserParam.SingleTypeEnum AsRepeat = SampleBrowserParam.SingleTypeEnum.SingleAsRepeat;

        // Browses the files into one DataSet the way BSTSamplesFile.GetBrowserData does.
        static FileParams Browse(DataSet ds, params string[] files)
        {
            // LineCnt 0 and the cleared type and end-of-file lists make the browse count lines
            // from the start of the first file; what it records stays in p for Load.
            var p = new FileParams { IsXML = false };
            foreach (string f in files) p.FileListAdd(f);
            p.LineCnt = 0;
            p.TypeListClear();
            p.EOFLineCntClear();
            // One reader is reused and switched between files with SetFilename; p.Filename is set
            // to the same file so the reader and the params agree.
            var reader = new SampleFile(files[0]);
            foreach (string f in p.GetFileList) { reader.SetFilename = f; p.Filename = f; reader.GetBrowserData(ds, p); }
            return p;
        }

        // Loads the chosen LinePos values the way BSTSamplesFile.GetData does.
        static DataSet Load(FileParams p, params int[] linePos)
        {
            var ds = new DataSet();
            // SampleIDs is replaced by the chosen LinePos values, and LineCnt and SampleIdx are
            // reset, so a second Load with the same p starts again from the first line.
            p.SampleIDs.Clear();
            foreach (int n in linePos) p.SampleIDs.Add(n);
            p.LineCnt = 0;
            p.SampleIdx = 0;
            var reader = new SampleFile((string)p.GetFileList[0]);
            foreach (string f in p.GetFileList) { reader.SetFilename = f; p.Filename = f; reader.GetSessionData(ds, p); }
            return ds;
        }

        static string Str(object o)
        {
            // Numbers go through IFormattable with the invariant culture, so 12.5 prints as "12.5"
            // under any current culture; other values use ToString, and DBNull gives "".
            var f = o as IFormattable;
            return f != null ? f.ToString(null, CultureInfo.InvariantCulture) : o.ToString();
        }

        static string[] Rows(DataTable t, params string[] cols)
        {
            // One string per row, with the chosen columns' values joined by spaces.
            return t.Rows.Cast<DataRow>().Select(r => string.Join(" ", cols.Select(c => Str(r[c])))).ToArray();
        }

        // "sample element result [single results]" for each element row, found through SplID and ElemID.
        static string[] Elements(DataSet ds)
        {
            // Singles is null when singles load as samples, and then no bracket part is added.
            DataTable singles = ds.Tables["Singles"];
            // Each element row finds its sample by SplID, and Single throws unless exactly one
            // matches; its singles are found by ElemID and sorted by SingleNum, giving for example
            // "S1 Fe 2 [1 3]".
            return ds.Tables["Elements"].Rows.Cast<DataRow>().Select(e =>
                ds.Tables["Samples"].Select("SplID = " + e["SplID"]).Single()["Name"] + " " + e["Element"] + " " + Str(e["Result"])
                + (singles == null ? "" : " [" + string.Join(" ", singles.Select("ElemID = " + e["ElemID"], "SingleNum").Select(s => Str(s["Result"]))) + "]"))
                .ToArray();
        }

        static FileParams BrowseTwo(TempDir dir, DataSet ds)
        {
            Write(dir.File("a.txt"), "S1", "S2"); // header 1, S1 2-4, S2 5-7
            Write(dir.File("b.txt"), "S3", "S4"); // header 8, S3 9-11, S4 12-14
            return Browse(ds, dir.File("a.txt"), dir.File("b.txt"));
        }

        [Fact]
        public void TwoFilesBrowsedThenChosenSamplesLoadedWithSinglesAsSamples()
        {
            using (var dir = new TempDir())
            {
                var browse = new DataSet();
                FileParams p = BrowseTwo(dir, browse);
                DataTable b = browse.Tables["Samples"];
                // LinePos 1 and 8 are the header lines and have no rows, leaving twelve.
                Assert.Equal(new[] { 2, 3, 4, 5, 6, 7, 9, 10, 11, 12, 13, 14 }, b.Rows.Cast<DataRow>().Select(r => (int)r["LinePos"]));
                // Only the first and the last of the twelve rows are compared.
                Assert.Equal(new[] { "a.txt S1 Single", "b.txt S4 Ave" }, Rows(b, "Filename", "Name", "Type").Where((r, i) => i == 0 || i == 11));
                // Each file's end-of-file count is its last LinePos, counted across files: 7 for
                // a.txt and 14 for b.txt.
                Assert.Equal(7, p.GetEOFLineCnt(dir.File("a.txt")));
                Assert.Equal(14, p.GetEOFLineCnt(dir.File("b.txt")));

                // A line written to a.txt after the browse does not shift the lines of b.txt.
                File.AppendAllLines(dir.File("a.txt"), new[] { Line("Ave", "S9", "9", "9") });
                // 7 is S2's average in a.txt and 9 is S3's first single in b.txt; as samples, each
                // chosen line loads as a sample of its own.
                DataSet ds = Load(p, 7, 9);
                Assert.Equal(new[] { "S2 Ave a.txt", "S3 Single b.txt" }, Rows(ds.Tables["Samples"], "Name", "Type", "Filename"));
                Assert.Equal(new[] { "S2 Fe 12", "S2 Cu 12.5", "S3 Fe 1", "S3 Cu 1.5" }, Elements(ds));
                // When singles load as samples there is no Singles table.
                Assert.Null(ds.Tables["Singles"]);
            }
        }

        [Fact]
        public void SinglesAsRepeatsAreLinkedToTheElementsOfTheirAverage()
        {
            using (var dir = new TempDir())
            {
                FileParams p = BrowseTwo(dir, new DataSet());
                p.SingleType = AsRepeat;
                // 4 and 14 are the averages of S1 and S4; each loads with the two singles before
                // it as repeats, so 2 samples × 2 elements × 2 singles gives 8 Singles rows.
                DataSet ds = Load(p, 4, 14);
                Assert.Equal(new[] { "S1 Ave", "S4 Ave" }, Rows(ds.Tables["Samples"], "Name", "Type"));
                Assert.Equal(new[] { "S1 Fe 2 [1 3]", "S1 Cu 2.5 [1.5 3.5]", "S4 Fe 12 [11 13]", "S4 Cu 12.5 [11.5 13.5]" }, Elements(ds));
                Assert.Equal(8, ds.Tables["Singles"].Rows.Count);
            }
        }

        // The monitor (and a user choosing every grid row) sends the singles' LinePos too: in repeat
        // mode they are skipped, and the averages still load whole.
        [Fact]
        public void ChosenSingleLinesAreSkippedWhenSinglesAreRepeats()
        {
            using (var dir = new TempDir())
            {
                var browse = new DataSet();
                FileParams p = BrowseTwo(dir, browse);
                p.SingleType = AsRepeat;
                // All twelve LinePos values are chosen, singles included.
                DataSet ds = Load(p, browse.Tables["Samples"].Rows.Cast<DataRow>().Select(r => (int)r["LinePos"]).ToArray());
                Assert.Equal(new[] { "S1 Ave", "S2 Ave", "S3 Ave", "S4 Ave" }, Rows(ds.Tables["Samples"], "Name", "Type"));
                Assert.Equal(new[] { "S1 Fe 2 [1 3]", "S1 Cu 2.5 [1.5 3.5]", "S2 Fe 12 [11 13]", "S2 Cu 12.5 [11.5 13.5]",
                    "S3 Fe 2 [1 3]", "S3 Cu 2.5 [1.5 3.5]", "S4 Fe 12 [11 13]", "S4 Cu 12.5 [11.5 13.5]" }, Elements(ds));
                // 4 averages × 2 elements × 2 singles gives 16 rows: the chosen singles add none
                // of their own.
                Assert.Equal(16, ds.Tables["Singles"].Rows.Count);
            }
        }

        [Fact]
        public void ElementOrderAndSubsetApplyWhenASessionIsLoaded()
        {
            using (var dir = new TempDir())
            {
                Write(dir.File("a.txt"), "S1", "S2");
                var ordered = new[] { "S1 Cu 2.5 [1.5 3.5]", "S1 Fe 2 [1 3]", "S2 Cu 12.5 [11.5 13.5]", "S2 Fe 12 [11 13]" };
                foreach (var mode in new[] { SampleBrowserParam.SingleTypeEnum.SingleAsSample, AsRepeat })
                {
                    // As samples there is no Singles table, so the expected strings lose their
                    // part from " [" to the end.
                    Func<string[], string[]> expect = e => mode == AsRepeat ? e : e.Select(x => x.Remove(x.IndexOf(" ["))).ToArray();
                    FileParams p = Browse(new DataSet(), dir.File("a.txt"));
                    p.SingleType = mode;
                    // Cu before Fe, the reverse of the order the elements have in the file.
                    p.GetElemOrder.SetOrder("Cu", "Fe");
                    // 4 and 7 are the averages of S1 and S2.
                    Assert.Equal(expect(ordered), Elements(Load(p, 4, 7)));

                    // A fresh browse gives new params, so the order set above does not carry into
                    // the subset check.
                    p = Browse(new DataSet(), dir.File("a.txt"));
                    p.SingleType = mode;
                    p.GetElemSelect.SelectElements("Cu");
                    Assert.Equal(expect(new[] { ordered[0], ordered[2] }), Elements(Load(p, 4, 7)));
                }
            }
        }

        [Fact]
        public void NonNumericResultStaysEmpty()
        {
            using (var dir = new TempDir())
            {
                File.WriteAllLines(dir.File("n.txt"), new[] { Header, Line("Single", "S1", "<LOD", "1.5"), Line("Ave", "S1", "n.a.", "1.5") });
                FileParams p = Browse(new DataSet(), dir.File("n.txt"));
                // LinePos 3 is the average: Fe's result stays DBNull, printed as nothing, while Cu
                // reads 1.5.
                Assert.Equal(new[] { "S1 Fe ", "S1 Cu 1.5" }, Elements(Load(p, 3)));
                p.SingleType = AsRepeat;
                // In repeat mode Fe's single result is empty too, so its bracket holds one empty
                // value.
                Assert.Equal(new[] { "S1 Fe  []", "S1 Cu 1.5 [1.5]" }, Elements(Load(p, 3)));
            }
        }

        // Each header sets the layout of the lines under it: Grade ID maps to GradeID, Date and Time
        // make DateTime, an unknown name adds a column, and tokens after an element name add element columns.
        [Fact]
        public void EachHeaderSetsTheColumnsOfTheLinesBelowIt()
        {
            using (var dir = new TempDir())
            {
                File.WriteAllLines(dir.File("h.txt"), new[] { Header, Line("Ave", "S1", "1", "2"),
                    "Type\tName\tDate\tTime\tOperator\tOutput\tQ\tC\tNi\tUnit\tQ\tC\tCr\tUnit",
                    "Ave\tS2\t2024-01-03\t11:00:00\tBob\tOut\tok\tc\t5\tppm\tok\tc\t6\t%" });
                DataSet ds = Load(Browse(new DataSet(), dir.File("h.txt")), 2, 4);
                // S2's header has no grade or method column, so those fields stay empty, while its
                // Operator column fills Operator.
                Assert.Equal(new[] { "S1 2024-01-02 10:00 G1 Steel ", "S2 2024-01-03 11:00   Bob" },
                    ds.Tables["Samples"].Rows.Cast<DataRow>().Select(r => string.Format(CultureInfo.InvariantCulture,
                        "{0} {1:yyyy-MM-dd HH:mm} {2} {3} {4}", r["Name"], r["DateTime"], r["GradeID"], r["Method"], r["Operator"])));
                Assert.Equal(new[] { "S1 Fe 1", "S1 Cu 2", "S2 Ni 5", "S2 Cr 6" }, Elements(ds));
                // Element units are empty under the first header; under the second they come from
                // the Unit token after each element.
                Assert.Equal(new[] { "", "", "ppm", "%" }, Rows(ds.Tables["Elements"], "Unit"));
            }
        }

        [Fact]
        public void FileNotInTheFormatOrMissingGivesDataTierExceptionNamingTheFile()
        {
            using (var dir = new TempDir())
            {
                string bad = dir.File("bad.txt");
                // The date field is replaced by text that is not a date, so the line cannot be
                // read.
                File.WriteAllLines(bad, new[] { Header, Line("Ave", "S1", "1", "2").Replace("2024-01-02", "someday") });
                foreach (string f in new[] { dir.File("missing.txt"), bad })
                    Assert.Contains(f, Assert.Throws<DataTierException>(() => Browse(new DataSet(), f)).Message);

                // Changed after browsing: the header is no longer where the browse found it.
                string changed = dir.File("changed.txt");
                Write(changed, "S1");
                FileParams p = Browse(new DataSet(), changed);
                // The rewritten file has only two lines, so loading LinePos 4, S1's average when
                // browsed, fails with the path in the message.
                File.WriteAllLines(changed, new[] { Line("Ave", "S1", "1", "2"), Header });
                Assert.Contains(changed, Assert.Throws<DataTierException>(() => Load(p, 4)).Message);
            }
        }

        [Fact]
        public async Task BlankLinesBetweenSamplesDoNotStopASessionLoad()
        {
            using (var dir = new TempDir())
            {
                // The expected results show that blank lines take no LinePos: 3 is S1's average
                // and 5 is S2's.
                File.WriteAllLines(dir.File("blank.txt"), new[] { "", Header, Line("Single", "S1", "1", "2"), Line("Ave", "S1", "1", "2"),
                    "", "", Line("Single", "S2", "3", "4"), Line("Ave", "S2", "3", "4"), "" });
                FileParams p = Browse(new DataSet(), dir.File("blank.txt"));
                // Run on a worker task, so a load that never returns ends the test at the 5 s
                // limit instead of hanging it.
                var load = Task.Run(() =>
                {
                    string[] asSamples = Elements(Load(p, 3, 5));
                    p.SingleType = AsRepeat;
                    return asSamples.Concat(Elements(Load(p, 3, 5))).ToArray();
                });
                // WhenAny returns whichever task finishes first; comparing it with load tells
                // completion from timeout.
                Assert.True(load == await Task.WhenAny(load, Task.Delay(TimeSpan.FromSeconds(5))), "the session load did not finish");
                Assert.Equal(new[] { "S1 Fe 1", "S1 Cu 2", "S2 Fe 3", "S2 Cu 4",
                    "S1 Fe 1 [1]", "S1 Cu 2 [2]", "S2 Fe 3 [3]", "S2 Cu 4 [4]" }, await load);
            }
        }
    }
}
