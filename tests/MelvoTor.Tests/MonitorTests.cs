/*
 * Runs BSTMonitor against a temporary folder through Host, which registers the three delegates a
 * host supplies and records what each receives. The tests then write result files into the folder
 * and wait for the callbacks. The delegates are written to be called off the test thread: every
 * list is locked on write, and WaitFor polls them from the test thread. Each test checks one part
 * of watching: filtering, pending counts with a sample count above one, appending in real-time
 * mode, archiving then deleting, and starting, stopping and refusing a missing folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using MelvoTor.Data;
using Sherpa.BSTierInterface;
using Topos.ToposExceptions;
using Xunit;

namespace MelvoTor.Tests
{
    /// <summary>The Monitor data type with the host's delegates, watching a folder.</summary>
    public class MonitorTests
    {
        /// <summary>The host's side of a monitor: it takes the data as the host does and keeps what it was told.</summary>
        internal sealed class Host : IDisposable
        {
            public readonly BSTMonitor Monitor;
            /// <summary>
            /// One entry per new-data callback, holding whatever Monitor.DataSet was right after
            /// GetMonitorDataUI, so the same object can appear more than once.
            /// </summary>
            public readonly List<DataSet> Data = new List<DataSet>();
            public readonly List<string> Messages = new List<string>();
            /// <summary>
            /// Each count given to the pending-count delegate, in the order received.
            /// </summary>
            public readonly List<int> Pending = new List<int>();

            public Host(string folder, string ext)
            {
                // SamplesFileTests.Connect makes the "Monitor" data type through AddInManager with
                // the folder as its connection path.
                Monitor = (BSTMonitor)SamplesFileTests.Connect("Monitor", folder, ext);
                // Pulls the data with GetMonitorDataUI before reading Monitor.DataSet, then
                // reports the event as Processed through MonDataState.
                Monitor.SetNewDataDelegate(delegate (MonitorDataEventArg e)
                {
                    Monitor.GetMonitorDataUI();
                    lock (Data) Data.Add(Monitor.DataSet);
                    e.MonDataState = MonitorDataState.Processed;
                });
                Monitor.SetMessageDelegate(delegate (MonitorMsgEventArg e) { lock (Messages) Messages.Add(e.Message); });
                Monitor.SetPendingCntDelegate(delegate (MonitorStatEventArg e) { lock (Pending) Pending.Add(e.Count); });
            }

            public MonitorBrowserParam Query
            {
                // The live SetupParams object, so filters added through it before Start apply to
                // the watching.
                get { return (MonitorBrowserParam)Monitor.SetupParams; }
            }

            public void Start(MonitorFileParams settings, int sampleCnt, bool isMonRT = false)
            {
                // Arguments are the real-time flag, 0 in every test here, the sample count and the
                // watch settings; this must come before StartMonitoring.
                Monitor.SetupMonitor(isMonRT, 0, sampleCnt, settings);
                Assert.True(Monitor.StartMonitoring());
            }

            public void Dispose()
            {
                // Host is the innermost using in each test, so the watcher is stopped and the
                // monitor disposed before TempDir deletes the folder.
                Monitor.StopMonitoring();
                Monitor.MonitorDispose();
            }
        }

        /// <summary>
        /// Watches files matching pattern in folder, each read as an entire file.
        /// </summary>
        internal static MonitorFileParams Watch(string folder, string pattern)
        {
            return new MonitorFileParams
            {
                MonitorFilePath = folder,
                MonitorFileName = pattern,
                MonitorFile_Type = MonitorFileParams.MonitorFileType.EntireFile
            };
        }

        /// <summary>Waits until the condition holds, for 20 s at most.</summary>
        internal static void WaitFor(Func<bool> condition)
        {
            // After the loop the condition is checked once more, so a timeout ends in a failed
            // Assert.True rather than a silent return.
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        private static string[] Names(DataSet data)
        {
            // Sample names in row order; throws when the DataSet has no Samples table.
            return data.Tables["Samples"].Rows.Cast<DataRow>().Select(r => (string)r["Name"]).ToArray();
        }

        [Fact]
        public void AnXmlFileReachesTheHostUnlessItsSampleFailsTheFilter()
        {
            using (TempDir dir = new TempDir())
            using (Host host = new Host(dir.Path, "xml"))
            {
                // Added before Start so it applies from the first file; the value is quoted as a
                // DataView filter literal.
                host.Query.FilterList.AddFilter("Type", "And", "=", "'Average'");
                host.Start(Watch(dir.Path, "*.xml"), 1);
                XmlResultFiles.WriteV3(dir.File("single.xml"), "A", 1);
                // The pause lets the first file be picked up and filtered on its own before the
                // second one arrives.
                Thread.Sleep(1500);
                XmlResultFiles.WriteV3(dir.File("average.xml"), "B", 2);
                WaitFor(() => host.Data.Count > 0);
                // A further half second after the first data, so a late callback for the rejected
                // file would still be caught by Assert.Single.
                Thread.Sleep(500);
                Assert.Single(host.Data);
                Assert.Equal(new[] { "B" }, Names(host.Data[0]));
                Assert.Equal(2, host.Data[0].Tables["Elements"].Rows.Count);
                // A file whose sample fails the filter is not reported through the message
                // delegate either.
                Assert.Empty(host.Messages);
            }
        }

        [Fact]
        public void ATextFileReachesTheHostWithItsFilteredSamples()
        {
            using (TempDir dir = new TempDir())
            using (Host host = new Host(dir.Path, "txt"))
            {
                host.Query.FilterList.AddFilter("Type", "And", "=", "'Ave'");
                // Both samples in the text file are expected to pass the Type filter, giving two
                // sample rows and four element rows, two per sample.
                host.Start(Watch(dir.Path, "*.txt"), 1);
                TextResultFiles.Write(dir.File("a.txt"), "A", "B");
                WaitFor(() => host.Data.Count > 0);
                Assert.Equal(new[] { "A", "B" }, Names(host.Data[0]));
                Assert.Equal(new[] { "Ave", "Ave" }, host.Data[0].Tables["Samples"].Rows.Cast<DataRow>().Select(r => (string)r["Type"]));
                Assert.Equal(4, host.Data[0].Tables["Elements"].Rows.Count);
            }
        }

        [Fact]
        public void WithASampleCountOfTwoThePendingCountComesFirstThenTheData()
        {
            using (TempDir dir = new TempDir())
            using (Host host = new Host(dir.Path, "xml"))
            {
                // With a sample count of 2, each file raises a pending count, and the new-data
                // delegate runs once, with both samples in one DataSet.
                host.Start(Watch(dir.Path, "*.xml"), 2);
                XmlResultFiles.WriteV3(dir.File("a.xml"), "A", 2);
                WaitFor(() => host.Pending.Count > 0);
                // Checked once the first pending count has arrived: one sample of two gives no
                // data yet.
                Assert.Empty(host.Data);
                XmlResultFiles.WriteV3(dir.File("b.xml"), "B", 2);
                WaitFor(() => host.Data.Count > 0);
                Assert.Equal(new[] { 1, 2 }, host.Pending);
                Assert.Equal(new[] { "A", "B" }, Names(host.Data[0]));
            }
        }

        [Fact]
        public void InRealTimeModeEachFileIsAppendedToTheHostsDataSet()
        {
            using (TempDir dir = new TempDir())
            using (Host host = new Host(dir.Path, "xml"))
            {
                // Real-time mode: both callbacks are expected to get the same DataSet, with B
                // added after A.
                host.Start(Watch(dir.Path, "*.xml"), 1, true);
                XmlResultFiles.WriteV3(dir.File("a.xml"), "A", 2);
                WaitFor(() => host.Data.Count > 0);
                XmlResultFiles.WriteV3(dir.File("b.xml"), "B", 2);
                WaitFor(() => host.Data.Count > 1);
                Assert.Same(host.Data[0], host.Data[1]);
                Assert.Equal(new[] { "A", "B" }, Names(host.Monitor.DataSet));
            }
        }

        [Fact]
        public void TheWatchedFileIsArchivedUnderItsDatedNameThenDeleted()
        {
            using (TempDir dir = new TempDir())
            using (TempDir archive = new TempDir())
            using (Host host = new Host(dir.Path, "xml"))
            {
                // Archives into a second folder, with a new name per day made by appending the
                // date in _yyyyMMdd format.
                MonitorFileParams settings = ArchiveTests.Settings(Watch(dir.Path, "*.xml"), archive.Path,
                    MonitorFileParams.NewArchFilenameRate.PerDay, "_yyyyMMdd", MonitorFileParams.ArchDateLoc.Append);
                settings.IsDeleteFile = true;
                host.Start(settings, 1);
                XmlResultFiles.WriteV3(dir.File("a.xml"), "A", 2);
                // Read right after writing, before the monitor deletes the file, to compare with
                // the archived copy.
                string original = File.ReadAllText(dir.File("a.xml"));
                // The file's deletion is the sign that the monitor has finished archiving it.
                WaitFor(() => !File.Exists(dir.File("a.xml")));
                Assert.Single(host.Data);
                // The expected archive name is the base name, then the formatted date, then the
                // extension; a.xml becomes "a_" plus eight digits plus ".xml".
                Assert.Equal(original, File.ReadAllText(archive.File("a" + DateTime.Now.ToString("_yyyyMMdd") + ".xml")));
            }
        }

        [Fact]
        public void TheWatcherStartsAndStopsAndAMissingFolderIsRefused()
        {
            using (TempDir dir = new TempDir())
            using (Host host = new Host(dir.Path, "xml"))
            {
                // SetupMonitor itself refuses a folder that does not exist, with BSTierException,
                // before any start.
                Assert.Throws<BSTierException>(() => host.Monitor.SetupMonitor(false, 0, 1, Watch(dir.File("missing"), "*.xml")));
                host.Start(Watch(dir.Path, "*.xml"), 1);
                Assert.True(host.Monitor.MonitorStatus());
                // StopMonitoring is expected to return false here, and MonitorStatus to read false
                // after it; Host.Dispose then calls StopMonitoring again on the stopped monitor.
                Assert.False(host.Monitor.StopMonitoring());
                Assert.False(host.Monitor.MonitorStatus());
            }
        }
    }
}
