/*
 * Exercises the data types AddInManager makes, mostly BSTSamplesFile, through the calls a host
 * makes in order. It connects with a folder and extension, fills the FileParams taken from
 * SetupParams, and lists samples with GetBrowserData. It then chooses IDs in SampleIDs and loads
 * them with Acquire into Samples, Elements and Singles tables joined by relations. Connect is
 * shared with MonitorTests. Further tests cover the connection test on a missing folder and
 * restoring a saved query, which must refuse a stream of another type before that type's
 * constructor runs.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using MelvoTor.Data;
using Sherpa.SherpaBSTier;
using Topos.ToposExceptions;
using Topos.TPDBConnection;
using Xunit;

namespace MelvoTor.Tests
{
    /// <summary>The Samples File data type as the host drives it.</summary>
    public class SamplesFileTests
    {
        /// <summary>Gets a data type from AddInManager and connects it as the host does; the files are
        /// chosen as the add-in's file chooser would choose them.</summary>
        internal static BSTier Connect(string dataType, string folder, string ext, params string[] files)
        {
            // GetBSTier looks the data type up by DataTypeName; the lookup is case sensitive, as
            // the test below shows.
            BSTier bsTier = new AddInManager().GetBSTier(new BSTierInfo { DataTypeName = dataType });
            bsTier.Connect(new DBConFile { Path = folder, FileExtension = ext });
            FileParams fileParams = (FileParams)bsTier.SetupParams;
            // Only the exact extension "xml" marks the files as XML; any other extension is read
            // as text.
            fileParams.IsXML = ext == "xml";
            // Files are listed in the order given, which is the order they are browsed and loaded
            // in.
            foreach (string file in files)
                fileParams.FileListAdd(file);
            return bsTier;
        }

        [Fact]
        public void AddInManagerMakesEachDataTypeAsAnMdiChild()
        {
            AddInManager addIns = new AddInManager();
            // Exactly these two data types, in this order.
            Assert.Equal(new[] { "Samples File", "Monitor" }, addIns.GetDataTypeList().Cast<string>());
            BSTier samples = addIns.GetBSTier(new BSTierInfo { DataTypeName = "Samples File" });
            BSTier monitor = addIns.GetBSTier(new BSTierInfo { DataTypeName = "Monitor" });
            Assert.IsType<BSTSamplesFile>(samples);
            Assert.IsType<BSTMonitor>(monitor);
            Assert.Equal(BSTier.AddInTypeEnum.MDIFORM_CHILD, samples.AddInType);
            Assert.Equal(BSTier.AddInTypeEnum.MDIFORM_CHILD, monitor.AddInType);
            // A name differing only in case gives null rather than throwing.
            Assert.Null(addIns.GetBSTier(new BSTierInfo { DataTypeName = "samples file" }));
        }

        [Fact]
        public void TextFilesAreBrowsedThenTheChosenSamplesLoadedWithRelations()
        {
            using (TempDir dir = new TempDir())
            {
                TextResultFiles.Write(dir.File("a.txt"), "A", "B");
                BSTier bsTier = Connect("Samples File", dir.Path, "txt", dir.File("a.txt"));
                FileParams fileParams = (FileParams)bsTier.SetupParams;

                DataTable browsed = bsTier.GetBrowserData().Tables["Samples"];
                // Two samples give six rows: in this file each sample has three lines, two singles
                // and an average.
                Assert.Equal(6, browsed.Rows.Count);
                fileParams.SingleType = SampleBrowserParam.SingleTypeEnum.SingleAsRepeat;
                // In repeat mode only the averages are chosen, by LinePos; their singles come in
                // as child rows of their elements.
                foreach (DataRow row in browsed.Select("Type = 'Ave'"))
                    fileParams.SampleIDs.Add(row["LinePos"]);

                DataSet data = bsTier.Acquire();
                DataRow[] samples = data.Tables["Samples"].Select();
                Assert.Equal(new[] { "A", "B" }, samples.Select(r => (string)r["Name"]));
                // The relations chain Samples to Elements to Singles: B's first element has its
                // two singles.
                DataRow[] elements = samples[1].GetChildRows("Elements");
                Assert.Equal(2, elements.Length);
                Assert.Equal(2, elements[0].GetChildRows("Singles").Length);
                // Acquire returns the tier's own DataSet, not a separate one.
                Assert.Same(bsTier.DataSet, data);
            }
        }

        [Fact]
        public void XmlFilesAreBrowsedThenTheChosenFilesSamplesLoadedWithRelations()
        {
            using (TempDir dir = new TempDir())
            {
                XmlResultFiles.WriteV3(dir.File("a.xml"), "A", 2);
                XmlResultFiles.WriteV3(dir.File("b.xml"), "B", 3);
                BSTier bsTier = Connect("Samples File", dir.Path, "xml", dir.File("a.xml"), dir.File("b.xml"));
                FileParams fileParams = (FileParams)bsTier.SetupParams;

                DataTable browsed = bsTier.GetBrowserData().Tables["Samples"];
                // XML samples are numbered across the listed files in order: 1 for a.xml, 2 for
                // b.xml.
                Assert.Equal(new[] { 1, 2 }, browsed.Select().Select(r => (int)r["SamplesID"]));
                // Choosing ID 2 loads only b.xml's sample, whose elements each have three singles,
                // matching the 3 passed to WriteV3.
                fileParams.SampleIDs.Add(2);

                DataSet data = bsTier.Acquire();
                DataRow sample = data.Tables["Samples"].Rows.Cast<DataRow>().Single();
                Assert.Equal("B", sample["Name"]);
                DataRow[] elements = sample.GetChildRows("Elements");
                Assert.Equal(2, elements.Length);
                Assert.Equal(3, elements[0].GetChildRows("Singles").Length);
            }
        }

        [Fact]
        public void AConnectionToAMissingFolderFailsItsTest()
        {
            using (TempDir dir = new TempDir())
            {
                BSTier bsTier = Connect("Samples File", dir.File("missing"), "txt");
                // The message names the missing folder; the same call on an existing folder
                // returns without throwing.
                BSTierException e = Assert.Throws<BSTierException>(() => bsTier.TestConnection());
                Assert.Contains("missing", e.Message);
                Connect("Samples File", dir.Path, "txt").TestConnection();
            }
        }

        /// <summary>A serializable type that no query is saved with; it counts the times it is built.</summary>
        [Serializable]
        class NotAQuery : ISerializable
        {
            /// <summary>
            /// Counts calls of the serialization constructor, so the test can show that a refused
            /// stream never builds the object.
            /// </summary>
            public static int Built;
            public NotAQuery() { }
            protected NotAQuery(SerializationInfo info, StreamingContext context) { Built++; }
            public void GetObjectData(SerializationInfo info, StreamingContext context) { }
        }

        [Fact]
        public void ASavedQueryIsRestoredWithItsSettingsAndAnythingElseIsRefused()
        {
            BSTier saved = new BSTSamplesFile();
            saved.Connect(new DBConFile { Path = ".", FileExtension = "xml" });
            FileParams query = (FileParams)saved.SetupParams;
            query.SingleType = SampleBrowserParam.SingleTypeEnum.SingleAsRepeat;
            query.IncludePictures = true;
            query.GetElemSelect.SelectElements("Fe");
            // The restoring tier is also connected with "xml", so a restored IsXML of false can
            // only come from the stream.
            query.IsXML = false;
            query.Filename = "a.txt";
            query.RootPath = "results";
            query.LineCnt = 7;
            query.SampleIdx = 2;
            MemoryStream stream = new MemoryStream();
            query.Save(stream);

            BSTier restored = new BSTSamplesFile();
            restored.Connect(new DBConFile { Path = ".", FileExtension = "xml" });
            stream.Position = 0;
            // RestoreSetupParams returns the restored object and also makes it the tier's
            // SetupParams.
            FileParams back = (FileParams)restored.RestoreSetupParams(stream);
            Assert.Same(back, restored.SetupParams);
            Assert.Equal(SampleBrowserParam.SingleTypeEnum.SingleAsRepeat, back.SingleType);
            Assert.True(back.IncludePictures);
            Assert.Equal(new object[] { "Fe" }, back.GetElemSelect.GetSelectedElements().ToArray());
            Assert.Equal("False a.txt results 7 2", back.IsXML + " " + back.Filename + " " + back.RootPath + " " + back.LineCnt + " " + back.SampleIdx);

            // Bytes that are no serialized stream at all also come back as BSTierException, not as
            // a formatter error.
            Assert.Throws<BSTierException>(() => restored.RestoreSetupParams(new MemoryStream(new byte[] { 1, 2, 3 })));
            // A stream of another type is refused before that type is built, by both data types.
            MemoryStream other = new MemoryStream();
            new BinaryFormatter().Serialize(other, new NotAQuery());
            foreach (BSTier tier in new BSTier[] { restored, new BSTMonitor() })
            {
                // Rewound for each tier, because the previous attempt may have read part of the
                // stream.
                other.Position = 0;
                Assert.Throws<BSTierException>(() => tier.RestoreSetupParams(other));
            }
            // Neither data type built a NotAQuery, so the type check happens before
            // deserialization constructs anything.
            Assert.Equal(0, NotAQuery.Built);
        }
    }
}
