/*
 * Unit tests for the query parameter classes FileParams, SampleBrowserParam and
 * MonitorBrowserParam. They cover the backward line searches FileParams runs over its type list,
 * the creation-time file sort, and the round trip through Save and a BinaryFormatter restore.
 * SaveAndRestore is the round trip the save tests share. OldSampleBrowserParam writes the fields a
 * save with a given Version value held, so the restore of each Version is exercised without stored
 * files.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using MelvoTor.Data;
using Sherpa.SherpaBSTier;
using Topos.ToposExceptions;
using Xunit;

namespace MelvoTor.Tests
{
    public class ParamsTests
    {
        /// <summary>
        /// Save writes the stream; Position is rewound because Deserialize reads from the current
        /// position, which after the write is the end. The cast to T checks the restored type.
        /// </summary>
        static T SaveAndRestore<T>(BrowserSelectBaseParam p)
        {
            using (var stream = new MemoryStream())
            {
                p.Save(stream);
                stream.Position = 0;
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }

        static FileParams WithTypes(params string[] types)
        {
            var p = new FileParams();
            p.TypeListClear();
            foreach (string t in types) p.GetTypeList.Add(t);
            return p;
        }

        [Fact]
        public void FindTypeSearchesBackFromTheGivenLine()
        {
            FileParams p = WithTypes("Type", "Single", "Ave", "Type", "Ave");
            Assert.Equal(1, p.FindType("Type", 3));
            Assert.Equal(4, p.FindType("Type", 5));
            Assert.Equal(-1, p.FindType("Type", 6));
            Assert.Equal(-1, p.FindType("Check", 5));
        }

        // From an average, the first of the singles just before it; an average with no singles is
        // its own first line; anything but an average gives -1.
        [Fact]
        public void FindFirstSingleFindsTheRunOfSinglesBeforeAnAverage()
        {
            FileParams p = WithTypes("Type", "Single", "Single", "Ave", "Ave", "Single");
            Assert.Equal(2, p.FindFirstSingle("Single", 4));
            Assert.Equal(5, p.FindFirstSingle("Single", 5));
            Assert.Equal(-1, p.FindFirstSingle("Single", 6));
            Assert.Equal(-1, p.FindFirstSingle("Single", 7));
        }

        [Fact]
        public void FileListSortOrdersByCreationTime()
        {
            using (var dir = new TempDir())
            {
                var p = new FileParams();
                string[] names = { "c.txt", "a.txt", "b.txt" };
                // Added in the order c, a, b, with times that put them in the order a, b, c, so
                // the sorted list differs from the order they were added in.
                int[] days = { 3, 1, 2 };
                for (int i = 0; i < names.Length; i++)
                {
                    string f = dir.File(names[i]);
                    File.WriteAllText(f, "x");
                    var time = new DateTime(2024, 1, days[i]);
                    // Mono cannot set a creation time; it reports the earlier of the change and the write time.
                    File.SetCreationTime(f, time);
                    File.SetLastWriteTime(f, time);
                    p.FileListAdd(f);
                }
                p.FileListSort();
                Assert.Equal(new[] { dir.File("a.txt"), dir.File("b.txt"), dir.File("c.txt") }, p.GetFileList.ToArray());
            }
        }

        [Fact]
        public void FileParamsSaveKeepsTheQueryButNotTheBrowseState()
        {
            // Sets both the query (single type, pictures, IDs, element subset and order) and the
            // browse state (file list, cleared type list, end-of-file line counts).
            var p = new FileParams { SingleType = SampleBrowserParam.SingleTypeEnum.SingleAsRepeat, IncludePictures = true };
            p.SampleIDs.Add(4);
            p.SampleIDs.Add(7);
            p.GetElemSelect.SelectElements("Cu");
            p.GetElemOrder.SetOrder("Cu", "Fe");
            p.FileListAdd("a.txt");
            p.TypeListClear();
            p.EOFLineCntAdd("a.txt", 7);

            var r = SaveAndRestore<FileParams>(p);
            Assert.Equal(SampleBrowserParam.SingleTypeEnum.SingleAsRepeat, r.SingleType);
            Assert.True(r.IncludePictures);
            Assert.Equal(new object[] { 4, 7 }, r.SampleIDs.ToArray());
            Assert.True(r.GetElemSelect.IsApplySubsetElements);
            Assert.Equal(new object[] { "Cu" }, r.GetElemSelect.GetSelectedElements().ToArray());
            Assert.Equal(new object[] { "Cu", "Fe" }, r.GetElemOrder.GetElemOrderToApply(null).ToArray());
            // The browse state is not restored: no files, no types, and -1 as the end-of-file
            // count for a file it does not know.
            Assert.Equal(0, r.GetFileCount);
            Assert.Empty(r.GetTypeList);
            Assert.Equal(-1, r.GetEOFLineCnt("a.txt"));
        }

        /// <summary>A SampleBrowserParam as an older version saved it.</summary>
        [Serializable]
        class OldSampleBrowserParam : ISerializable
        {
            /// <summary>
            /// Version decides which fields are written, the way a save with that Version value
            /// held them.
            /// </summary>
            public int Version;
            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                // SetType makes the formatter record SampleBrowserParam as the stream's type, so
                // Deserialize builds a SampleBrowserParam from these values through its
                // serialization constructor.
                info.SetType(typeof(SampleBrowserParam));
                info.AddValue("SampleBrowserVersion", Version);
                if (Version <= 2)
                {
                    info.AddValue("RunningAvgEnable", true);
                    info.AddValue("RunningAvgSplCnt", 5);
                }
                if (Version > 1)
                    info.AddValue("SingleType", (int)SampleBrowserParam.SingleTypeEnum.SingleAsRepeat);
                if (Version >= 4)
                {
                    // From Version 4 the base-class fields are written too, with the single sample
                    // ID 9.
                    info.AddValue("BaseSampleIDs", new ArrayList { 9 });
                    info.AddValue("BaseElementSelect", new ElementSelect());
                    info.AddValue("BaseElementOrder", new ElementOrder());
                }
            }
        }

        [Fact]
        public void SampleBrowserParamRestoresItsOwnAndOlderSaves()
        {
            var p = new SampleBrowserParam { SingleType = SampleBrowserParam.SingleTypeEnum.SingleAsRepeat, IncludePictures = true };
            p.SampleIDs.Add(3);
            p.GetElemOrder.SetOrder("Fe");
            var r = SaveAndRestore<SampleBrowserParam>(p);
            // A current save keeps the single type, the pictures flag, the first ID and that an
            // element order is applied.
            Assert.Equal("SingleAsRepeat True 3 True", r.SingleType + " " + r.IncludePictures + " " + r.SampleIDs[0] + " " + r.GetElemOrder.IsApplyElemOrder);

            // Each string is the Version, the SingleType expected back and the SampleIDs count
            // expected back. Version 1 writes no SingleType and so restores SingleAsSample, while
            // Version 4 restores ID 9 and gives a count of 1.
            foreach (var old in new[] { "1 SingleAsSample 0", "2 SingleAsRepeat 0", "3 SingleAsRepeat 0", "4 SingleAsRepeat 1" })
            {
                using (var stream = new MemoryStream())
                {
                    var f = new BinaryFormatter();
                    f.Serialize(stream, new OldSampleBrowserParam { Version = int.Parse(old.Split(' ')[0]) });
                    stream.Position = 0;
                    var o = (SampleBrowserParam)f.Deserialize(stream);
                    Assert.Equal(old, old.Split(' ')[0] + " " + o.SingleType + " " + o.SampleIDs.Count);
                    // None of the older saves carry IncludePictures, so it restores as false.
                    Assert.False(o.IncludePictures);
                }
            }
        }

        [Fact]
        public void MonitorBrowserParamKeepsItsFilterListAndSavesAnEmptyOneAsNone()
        {
            var p = new MonitorBrowserParam { SingleType = SampleBrowserParam.SingleTypeEnum.SingleAsRepeat };
            p.FilterList.AddFilter("Type", "And", "=", "'Ave'");
            p.FilterList.AddFilter("Type", "Or", "=", "'Check'");
            var r = SaveAndRestore<MonitorBrowserParam>(p);
            // The filters are joined in order with their connectors, and the first filter's "And"
            // is not written.
            Assert.Equal("Type = 'Ave' Or Type = 'Check'", r.FilterList.BuildDataViewFilters());
            Assert.Equal(SampleBrowserParam.SingleTypeEnum.SingleAsRepeat, r.SingleType);

            // After GetNewFilterList the list is empty, and GetObjectData stores null under
            // "FilterList". The restore still gives an empty list rather than null.
            p.GetNewFilterList();
            var info = new SerializationInfo(typeof(MonitorBrowserParam), new FormatterConverter());
            // Called directly so the stored value can be inspected without going through a
            // formatter.
            p.GetObjectData(info, new StreamingContext());
            Assert.Null(info.GetValue("FilterList", typeof(ColFilterList)));
            Assert.Equal(0, SaveAndRestore<MonitorBrowserParam>(p).FilterList.Count);
        }

        [Fact]
        public void SaveFailuresComeBackAsBSTierException()
        {
            // A zero-length read-only MemoryStream throws NotSupportedException on any write; each
            // of the three param types is expected to turn that failure into BSTierException.
            foreach (BrowserSelectBaseParam p in new BrowserSelectBaseParam[] { new SampleBrowserParam(), new FileParams(), new MonitorBrowserParam() })
                Assert.Throws<BSTierException>(() => p.Save(new MemoryStream(new byte[0], false)));
        }
    }
}
