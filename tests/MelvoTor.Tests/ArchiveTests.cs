/*
 * Checks when FileArchive appends to its last archive and when it starts a new one. Each test
 * builds settings with Settings, hands them over with UpdateMonitorFileParams, then calls
 * ArchiveFile and DeleteFile on a file in a temporary folder. Age rewrites the archive's private
 * time of its last archive by reflection, so a period can pass without waiting. The last test runs
 * the same rules through MonitorTests.Host and reads the outcome from its messages.
 */
using System;
using System.IO;
using System.Reflection;
using MelvoTor.Data;
using Sherpa.BSTierInterface;
using Xunit;

namespace MelvoTor.Tests
{
    /// <summary>FileArchive's rules: when a file is appended to the last archive and when a new one starts.</summary>
    public class ArchiveTests
    {
        /// <summary>Adds archiving to the settings: to the folder, at the rate, with the date at its place.</summary>
        internal static MonitorFileParams Settings(MonitorFileParams settings, string archivePath, MonitorFileParams.NewArchFilenameRate rate,
            string dateFormat, MonitorFileParams.ArchDateLoc dateLoc)
        {
            // IsApplyDate follows from the format alone, so a null format turns dating off. The
            // same object is returned, so a fresh MonitorFileParams or one from MonitorTests.Watch
            // can be passed in.
            settings.IsArchive = true;
            settings.ArchivePath = archivePath;
            settings.NewArchFilename_Rate = rate;
            settings.IsApplyDate = dateFormat != null;
            settings.ArchiveDateFormat = dateFormat;
            settings.ArchDateAppendLoc = dateLoc;
            return settings;
        }

        /// <summary>Makes the last archive look as old as the given age, as if that time had passed.</summary>
        private static void Age(FileArchive archive, TimeSpan age)
        {
            // GetField returns null when no private instance field has this name, so renaming the
            // field in FileArchive makes SetValue throw here.
            typeof(FileArchive).GetField("mLastCreatedDateTime", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(archive, DateTime.Now - age);
        }

        [Fact]
        public void FilesAreAppendedWhileTheRateAllowsAndANewArchiveStartsAfter()
        {
            TimeSpan minute = TimeSpan.FromMinutes(1);
            // Each rate is paired with the length of its period. The month's length comes from the
            // calendar, so it is 28 to 31 days depending on today. Append gets 400 days, longer
            // than any other period here, to show that it never starts a new archive.
            var rates = new[]
            {
                Tuple.Create(MonitorFileParams.NewArchFilenameRate.PerHour, TimeSpan.FromHours(1)),
                Tuple.Create(MonitorFileParams.NewArchFilenameRate.PerDay, TimeSpan.FromDays(1)),
                Tuple.Create(MonitorFileParams.NewArchFilenameRate.PerWeek, TimeSpan.FromDays(7)),
                Tuple.Create(MonitorFileParams.NewArchFilenameRate.PerMonth, DateTime.Now - DateTime.Now.AddMonths(-1)),
                Tuple.Create(MonitorFileParams.NewArchFilenameRate.Append, TimeSpan.FromDays(400))
            };
            foreach (var rate in rates)
                using (TempDir dir = new TempDir())
                using (TempDir archives = new TempDir())
                {
                    string file = dir.File("r.txt");
                    File.WriteAllText(file, "x");
                    FileArchive archive = new FileArchive();
                    // The date format reaches down to a ten-millionth of a second, so archives
                    // made by separate calls are not expected to share a name, and a new archive
                    // shows up as a second file.
                    archive.UpdateMonitorFileParams(Settings(new MonitorFileParams(), archives.Path, rate.Item1, "_yyyyMMddHHmmssfffffff", MonitorFileParams.ArchDateLoc.Append));
                    archive.ArchiveFile(file);
                    // One minute short of the period, the second call is expected to append: one
                    // archive holding "xx", named after the file with today's date appended.
                    Age(archive, rate.Item2 - minute);
                    archive.ArchiveFile(file);
                    string[] made = Directory.GetFiles(archives.Path);
                    Assert.Single(made);
                    Assert.Equal("xx", File.ReadAllText(made[0]));
                    Assert.StartsWith("r_" + DateTime.Now.ToString("yyyyMMdd"), Path.GetFileName(made[0]));

                    // One minute past the period, every timed rate is expected to start a second
                    // archive, while Append still keeps one. The rate's name is the failure
                    // message.
                    Age(archive, rate.Item2 + minute);
                    archive.ArchiveFile(file);
                    int expected = rate.Item1 == MonitorFileParams.NewArchFilenameRate.Append ? 1 : 2;
                    Assert.True(expected == Directory.GetFiles(archives.Path).Length, rate.Item1.ToString());
                }
        }

        [Fact]
        public void TheDateGoesBeforeTheNameWhenPrependedAndFilesAreOnlyTouchedWhenSet()
        {
            using (TempDir dir = new TempDir())
            using (TempDir archives = new TempDir())
            {
                string file = dir.File("r.txt");
                File.WriteAllText(file, "x");
                FileArchive archive = new FileArchive();
                // DeleteFile is called before any settings are given, and again below with
                // IsDeleteFile unset; the file is expected to survive both calls.
                archive.DeleteFile(file);
                MonitorFileParams settings = Settings(new MonitorFileParams(), archives.Path, MonitorFileParams.NewArchFilenameRate.PerDay, "yyyyMMdd_", MonitorFileParams.ArchDateLoc.Prepend);
                settings.IsArchive = false;
                archive.UpdateMonitorFileParams(settings);
                archive.ArchiveFile(file);
                archive.DeleteFile(file);
                Assert.Empty(Directory.GetFiles(archives.Path));
                Assert.True(File.Exists(file));

                // The settings object is changed after UpdateMonitorFileParams without being
                // handed over again, so the test relies on the archive reading the object it was
                // given.
                settings.IsArchive = true;
                settings.IsDeleteFile = true;
                archive.ArchiveFile(file);
                archive.DeleteFile(file);
                // With Prepend, the date text, underscore included, is expected before the whole
                // file name.
                Assert.True(File.Exists(archives.File(DateTime.Now.ToString("yyyyMMdd_") + "r.txt")));
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public void ADateFormatTooCoarseForTheRateReachesTheMonitorsMessages()
        {
            using (TempDir dir = new TempDir())
            using (TempDir archives = new TempDir())
            using (MonitorTests.Host host = new MonitorTests.Host(dir.Path, "xml"))
            {
                // An archive of this name is left from a run two hours ago: a new one is due, under the same name.
                string left = archives.File("a" + DateTime.Now.ToString("_yyyyMMdd") + ".xml");
                File.WriteAllText(left, "old");
                File.SetLastWriteTime(left, DateTime.Now.AddHours(-2));
                MonitorFileParams settings = Settings(MonitorTests.Watch(dir.Path, "*.xml"), archives.Path, MonitorFileParams.NewArchFilenameRate.PerHour,
                    "_yyyyMMdd", MonitorFileParams.ArchDateLoc.Append);
                // IsDeleteFile is set, so the file still being there at the end shows that the
                // delete was skipped, not merely turned off.
                settings.IsDeleteFile = true;
                host.Start(settings, 1);
                XmlResultFiles.WriteV3(dir.File("a.xml"), "A", 2);
                MonitorTests.WaitFor(() => host.Data.Count > 0);
                // The name clash is expected as the first message on the host, and the leftover
                // archive is expected to keep its old content.
                Assert.Contains("Archive File already exist", host.Messages[0]);
                Assert.Equal("old", File.ReadAllText(left));
                // The data reached the host, but a file that was not archived is not deleted.
                Assert.True(File.Exists(dir.File("a.xml")));
            }
        }
    }
}
