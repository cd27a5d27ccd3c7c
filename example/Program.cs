// The example host: it does the host's (the Sherpa session client's) part and no more. It loads the
// add-in through AddInManager, connects a BSTier to a folder of result files, runs the add-in's
// setup dialogs and prints the data that the add-in loads or the monitor hands over.
using System;
using System.Data;
using System.IO;
using System.Threading;
using MelvoTor.Data;
using Sherpa.BSTierInterface;
using Sherpa.SherpaBSTier;
using Topos.ToposExceptions;
using Topos.TPDBConnection;

namespace ExampleHost
{
    internal static class Program
    {
        private const string Usage =
            "usage: ExampleHost samples <folder> <ext> [params file]\n" +
            "       ExampleHost monitor <folder> <ext> <file pattern> <sample count>\n" +
            "                   [--archive <folder> <Append|PerHour|PerDay|PerWeek|PerMonth>]\n" +
            "                   [--date <date format> <Prepend|Append>] [--delete] [--seconds <n>]";

        [STAThread]
        private static int Main(string[] args)
        {
            // Monitor mode needs "monitor" plus at least four more arguments. Anything else must
            // start with "samples" and give a folder and an extension, so "monitor data txt", with
            // three arguments, fails the second test and prints usage with exit code 2.
            bool isMonitor = args.Length >= 5 && args[0] == "monitor";
            if (!isMonitor && (args.Length < 3 || args[0] != "samples"))
            {
                Console.WriteLine(Usage);
                return 2;
            }
            AddInManager addIns = new AddInManager();
            Console.WriteLine("Data types: " + string.Join(", ", (string[])addIns.GetDataTypeList().ToArray(typeof(string))));
            BSTier bsTier = addIns.GetBSTier(new BSTierInfo { DataTypeName = isMonitor ? "Monitor" : "Samples File" });
            try
            {
                // Connect sets up the tier's provider, then gives a file provider the folder, then
                // sets up the data tiers, the default setup parameters and the session objects, in
                // that order. TestConnection then checks the connection before any dialog opens.
                // Only a BSTierException becomes exit code 1.
                bsTier.Connect(new DBConFile { Path = args[1], FileExtension = args[2] });
                bsTier.TestConnection();
                return isMonitor ? RunMonitor(bsTier, args) : RunSamples(bsTier, args);
            }
            catch (BSTierException e)
            {
                // Prints the exception's message and then each inner exception's message,
                // outermost first.
                for (Exception x = e; x != null; x = x.InnerException)
                    Console.WriteLine(x.Message);
                return 1;
            }
        }

        private static int RunSamples(BSTier bsTier, string[] args)
        {
            // The params file is optional. It is read only if it already exists, but it is written
            // after any confirmed acquisition, so naming a new file saves the query for the next
            // run.
            string paramsFile = args.Length > 3 ? args[3] : null;
            if (paramsFile != null && File.Exists(paramsFile))
            {
                using (Stream stream = File.OpenRead(paramsFile))
                    bsTier.RestoreSetupParams(stream);
                Console.WriteLine("Restored the query from " + paramsFile);
            }
            // A cancelled or absent setup ends with exit code 0. The params file is left unchanged
            // because saving comes later.
            if (!bsTier.RunSetup())
            {
                Console.WriteLine("Setup cancelled.");
                return 0;
            }
            // Acquire replaces the tier's DataSet with the loaded data, which is printed before
            // the query is saved.
            PrintTables(bsTier.Acquire());
            if (paramsFile != null)
            {
                using (Stream stream = File.Create(paramsFile))
                    ((BrowserSelectBaseParam)bsTier.SetupParams).Save(stream);
                Console.WriteLine("Saved the query to " + paramsFile);
            }
            return 0;
        }

        private static int RunMonitor(BSTier bsTier, string[] args)
        {
            // The watched folder is the one the tier was connected to, and args[3] supplies the
            // file name pattern.
            MonitorFileParams settings = new MonitorFileParams
            {
                MonitorFilePath = args[1],
                MonitorFileName = args[3],
                MonitorFile_Type = MonitorFileParams.MonitorFileType.EntireFile
            };
            int sampleCnt = int.Parse(args[4]);
            int seconds = 0;
            // Options start after the sample count. Each case moves i past the values it reads, so
            // "--archive arch perday" moves i on by two more. Enum.Parse ignores case here, so
            // "perday" gives PerDay.
            for (int i = 5; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--archive":
                        settings.IsArchive = true;
                        settings.ArchivePath = args[++i];
                        settings.NewArchFilename_Rate = (MonitorFileParams.NewArchFilenameRate)Enum.Parse(typeof(MonitorFileParams.NewArchFilenameRate), args[++i], true);
                        break;
                    case "--date":
                        settings.IsApplyDate = true;
                        settings.ArchiveDateFormat = args[++i];
                        settings.ArchDateAppendLoc = (MonitorFileParams.ArchDateLoc)Enum.Parse(typeof(MonitorFileParams.ArchDateLoc), args[++i], true);
                        break;
                    case "--delete":
                        settings.IsDeleteFile = true;
                        break;
                    case "--seconds":
                        seconds = int.Parse(args[++i]);
                        break;
                    // An unknown option stops with usage and exit code 2 before any monitor call
                    // is made.
                    default:
                        Console.WriteLine(Usage);
                        return 2;
                }
            }

            IMonitor monitor = (IMonitor)bsTier;
            // On new data, the handler has the monitor hand its data over with GetMonitorDataUI,
            // prints the tier's DataSet and marks the argument Processed, which tells the monitor
            // that the host has taken the data.
            monitor.SetNewDataDelegate(delegate (MonitorDataEventArg e)
            {
                monitor.GetMonitorDataUI();
                PrintTables(bsTier.DataSet);
                e.MonDataState = MonitorDataState.Processed;
            });
            monitor.SetMessageDelegate(delegate (MonitorMsgEventArg e) { Console.WriteLine("Monitor message: " + e.Message); });
            monitor.SetPendingCntDelegate(delegate (MonitorStatEventArg e) { Console.WriteLine("Samples pending: " + e.Count); });

            // The monitor's own query dialog runs before monitoring starts. Its parameters are
            // printed whether it was confirmed or cancelled, and a cancel ends with exit code 0
            // without starting the monitor.
            bool confirmed = ((IMonitorAdvanced)bsTier).SetupMonitorQuery();
            MonitorBrowserParam query = (MonitorBrowserParam)bsTier.SetupParams;
            Console.WriteLine("Monitor browser {0}; query: singles {1}, include pictures {2}, filter '{3}'",
                confirmed ? "confirmed" : "cancelled", query.SingleType, query.IncludePictures, query.FilterList.BuildDataViewFilters());
            if (!confirmed)
                return 0;

            // The monitor is set up as not real-time, with interval 0 and the sample count from
            // args[4]. The settings carry the archive, date and delete options gathered above.
            monitor.SetupMonitor(false, 0, sampleCnt, settings);
            monitor.StartMonitoring();
            Console.WriteLine("Monitoring {0} for {1}: {2}", settings.MonitorFilePath, settings.MonitorFileName,
                seconds > 0 ? "stops after " + seconds + " s" : "press Enter to stop");
            // For example, "--seconds 30" sleeps 30000 ms. Without "--seconds", seconds stays 0
            // and the run waits for Enter.
            if (seconds > 0)
                Thread.Sleep(seconds * 1000);
            else
                Console.ReadLine();
            // The monitor is stopped first, then MonitorStatus is read for the report, and only
            // then is the monitor disposed.
            monitor.StopMonitoring();
            Console.WriteLine("Monitor stopped; watching: " + monitor.MonitorStatus());
            monitor.MonitorDispose();
            return 0;
        }

        private static void PrintTables(DataSet dataSet)
        {
            // A null data set, or one without tables, prints a single "No data." line.
            if (dataSet == null || dataSet.Tables.Count == 0)
            {
                Console.WriteLine("No data.");
                return;
            }
            foreach (DataTable table in dataSet.Tables)
            {
                Console.WriteLine("Table {0} ({1} rows)", table.TableName, table.Rows.Count);
                string[] names = new string[table.Columns.Count];
                for (int i = 0; i < names.Length; i++)
                    names[i] = table.Columns[i].ColumnName;
                Console.WriteLine("  " + string.Join("\t", names));
                foreach (DataRow row in table.Rows)
                {
                    string[] values = new string[names.Length];
                    for (int i = 0; i < values.Length; i++)
                    {
                        // Byte-array cells, such as pictures, print only their length, so a
                        // 2048-byte value shows as "<2048 bytes>". Other values go through
                        // Convert.ToString, which turns DBNull into an empty string.
                        byte[] bytes = row[i] as byte[];
                        values[i] = bytes != null ? "<" + bytes.Length + " bytes>" : Convert.ToString(row[i]);
                    }
                    Console.WriteLine("  " + string.Join("\t", values));
                }
            }
        }
    }
}
