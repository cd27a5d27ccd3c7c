// Stand-in for the host's (the Sherpa session client's) interfaces and monitor types, which cannot
// be had here: the setup and data-tier interfaces, the monitor interfaces that the host calls, the
// host's monitor settings (MonitorFileParams) and the monitor event arguments and delegates.
using System;
using System.Data;

namespace Sherpa.BSTierInterface
{
    /// <summary>The parameters of a query (saved and restored by the host).</summary>
    public interface ISetupParams
    {
    }

    /// <summary>A setup step of an add-in (a dialog): the host runs Execute, then reads GetStatus.</summary>
    public interface IBSTierSetup
    {
        void Execute();
        bool GetStatus();
    }

    public interface IMonitorBrowser
    {
        void MonitorSaveBrParams(DataSet ds);
    }

    /// <summary>What the host calls on a monitor.</summary>
    public interface IMonitor
    {
        bool SetNewDataDelegate(MonNewDataHandler newdata);
        bool SetMessageDelegate(MonMessageHandler messageHandle);
        bool SetPendingCntDelegate(MonPendingCntHandler cntHandler);
        void SetupMonitor(bool isMonRT, int interval, int sampleCnt, object monParams);
        bool StartMonitoring();
        bool StopMonitoring();
        bool MonitorStatus();
        bool GetMonitorDataUI();
        void MonitorDispose();
    }

    /// <summary>The monitor's own query setup, run by the host before monitoring.</summary>
    public interface IMonitorAdvanced
    {
        bool SetupMonitorQuery();
    }

    public enum MonitorType
    {
        FlatFile
    }

    public enum MonitorAcqType
    {
        OnDataAcq,
        OnTimer
    }

    public enum MonitorDataState
    {
        NotProcessed,
        Processed
    }

    /// <summary>Handed to the host with new data; the host sets Processed once it has taken it.</summary>
    public class MonitorDataEventArg : EventArgs
    {
        public MonitorAcqType AcqType { get; private set; }
        public bool IsNewData { get; private set; }
        public MonitorDataState MonDataState { get; set; }

        public void Init(MonitorAcqType acqType, bool isNewData)
        {
            AcqType = acqType;
            IsNewData = isNewData;
            MonDataState = MonitorDataState.NotProcessed;
        }
    }

    public class MonitorMsgEventArg : EventArgs
    {
        public MonitorMsgEventArg(string message) : this(message, false) { }

        public MonitorMsgEventArg(string message, bool isSampleStatus)
        {
            Message = message;
            IsSampleStatus = isSampleStatus;
        }

        /// <summary>The message is the exception's, followed by those of its inner exceptions.</summary>
        public MonitorMsgEventArg(Exception exception)
        {
            Exception = exception;
            Message = exception.Message;
            for (Exception inner = exception.InnerException; inner != null; inner = inner.InnerException)
                Message += Environment.NewLine + inner.Message;
        }

        public string Message { get; private set; }
        public bool IsSampleStatus { get; private set; }
        public Exception Exception { get; private set; }
    }

    public class MonitorStatEventArg : EventArgs
    {
        public MonitorStatEventArg(int count)
        {
            Count = count;
        }

        public int Count { get; private set; }
    }

    public delegate void MonNewDataHandler(MonitorDataEventArg e);
    public delegate void MonMessageHandler(MonitorMsgEventArg e);
    public delegate void MonPendingCntHandler(MonitorStatEventArg e);

    /// <summary>The host's monitor settings: what to watch and how to archive it.</summary>
    public class MonitorFileParams
    {
        public enum NewArchFilenameRate { Append, PerHour, PerDay, PerWeek, PerMonth }
        public enum ArchDateLoc { Prepend, Append }
        public enum MonitorFileType { LinePosition, EntireFile }

        public string MonitorFilePath { get; set; }
        public string MonitorFileName { get; set; }
        public bool IncludeSubDirs { get; set; }
        public MonitorFileType MonitorFile_Type { get; set; }
        public bool IsArchive { get; set; }
        public string ArchivePath { get; set; }
        public NewArchFilenameRate NewArchFilename_Rate { get; set; }
        public bool IsApplyDate { get; set; }
        public string ArchiveDateFormat { get; set; }
        public ArchDateLoc ArchDateAppendLoc { get; set; }
        public bool IsDeleteFile { get; set; }
    }
}

namespace Sherpa.DataTierInterface
{
    using Sherpa.BSTierInterface;

    /// <summary>A data tier that browses files and loads the chosen samples.</summary>
    public interface IGetData
    {
        void GetBrowserData(DataSet dataSet, ISetupParams setupParam);
        void GetSessionData(DataSet dataSet, ISetupParams setupParam);
        bool RestrictConnectionErrorMsg { set; }
    }

    public interface IGenPurpose
    {
        void TestConnection();
        bool RestrictConnectionErrorMsg { set; }
    }
}
