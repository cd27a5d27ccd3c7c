using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Sherpa.BSTierInterface;
using Sherpa.DataTierInterface;
using Sherpa.SherpaBSTier;
using Topos.ToposExceptions;
using Topos.TPDataTier;
using Topos.TPDBConnection;


namespace MelvoTor.Data
{

    /// <summary>
    /// Summary description for BSTMonitor.
    /// </summary>
    public class BSTMonitor : BSTSamplesFile, IMonitor, IMonitorAdvanced, IMonitorBrowser
    {

        #region DataType Declarations

        private string mSmplTblName = "Samples";     // name for the Samples table
        private ProviderFile mProviderFile;   // Ref to the Provider Rel
        protected SampleBrowserParam mSmplBrParam;   // Ref to the ISetupParams interface
        protected MonitorBrowserParam mMonBrParam;    // Ref to the Monitor ISetupParams interface
        private Stream mSaveBrwParams;    // Stream holding temp setup IO parameters
        private DataTable mMonTbl;

        protected bool mTest = false;
        protected int mTestLastId = -1;       // INTERNAL TESTING ONLY
        protected int mLastProcID = -1;

        private DataSet mMonDS;  // data strucutre containing Monitor data
        private DataTable mSmplTbl;

        private DataView mDataView;                // monitor filter data view

        protected int mRequestedSampleCnt;         // requested sample count
        protected int mUnProcessedSampleCnt;       // count of samples not yet processed
        protected int mErrorOverrunCnt;
        /// <summary>
        /// With a maximum of 5, the first four errors after a reset send a message and later ones
        /// are only counted. The count is reset when StartMonitoring runs, or when
        /// GetDataAndProcess runs with a new-data delegate set.
        /// </summary>
        protected int mErrorOverrunMax = 5;

        protected bool mDataEvalInProgress;  // start to stop time data evaluation
        protected bool mGetDataInProgress;   // start to stop time data evaluation
        protected bool mProcessingData;      // start to stop time processing MonitorDataEventArg
        protected object mGetDataLock = new object();   // lock object
        protected object mMsgLock = new object();       // lock object

        // delegates and event identifiers
        private MonitorDataEventArg mMonitorDataEventArg = new MonitorDataEventArg();
        private MonNewDataHandler mDelegateNewData;   
        private MonMessageHandler mDelegateMessage;
        private MonPendingCntHandler mDelegatePendingCnt;

        // file monitoring declarations
        private FileSystemWatcher mFileWatcher;
        /// <summary>
        /// Last write time of the most recently accepted file event; see ProcessFile.
        /// </summary>
        private DateTime mFileDate;
        private MonitorFileParams mMonitorFileParam;
        private FileArchive mFileArch;
        private bool mIsFileArchived;

        #endregion DataType Declarations


        #region Constructor and Destructor

        /// <summary>
        /// Monitor mode starts with delete, requery, append and refresh off; the watcher stays off
        /// until StartMonitoring.
        /// </summary>
        public BSTMonitor()
        {
            // set or initialize mofidiable IBSTier properties
            mDeleteEnabled = false;
            mRequeryEnable = false;
            mAppendEnable = false;
            mRefreshEnable = false;
            mIsMonitorMode = true;
            mIsMonitorRT = false;
            mIsMonitorStarted = false;

            // allocate data
            mMonTbl = new DataTable();
            mMonDS = new DataSet();
            mFileWatcher = new FileSystemWatcher();
            mFileWatcher.EnableRaisingEvents = false;
            mFileDate = DateTime.Now;
            mFileArch = new FileArchive();
        }

        protected void Dispose(bool disposing)
        {
        }

        #endregion Constructor and Destructor


        #region IBSTier Overrides

        protected override Provider ProviderRef    // Ref to the Provider Rel
        {
            get { return mProviderFile; }
        }


        /// <summary>
        /// Returns a DataSet
        /// </summary>
        protected override DataSet GetDataSet
        {
            get { return mMonDS; }
        }


        #region IMonitor Interface

        // return the type of monitor, Sherpa As SherpaServer-Client or RT 
        public MonitorType GetMonitorType
        {
            get
            {
                return MonitorType.FlatFile;
            }
        }

        #endregion


        /// <summary>
        /// Get Props of classes inherited from BSTier
        /// </summary>
        /// <returns></returns>
        public object GetAddInProperties()
        {
            // Implement to return an object or null.  The object properties can be
            // used if someone wants to use reflection to get the properties.
            return null;
        }

        /// <summary>
        /// Determines of the file is inuse
        /// </summary>
        /// <param name="pathfilename"></param>
        /// <param name="retries"></param>
        /// <param name="delay_msec"></param>
        /// <param name="errorMsg">Returns an exception message if present</param>
        /// <returns></returns>
        private bool FileInUse(string pathfilename, int retries, int delay_msec, out string errorMsg)
        {
            errorMsg = "";
            // Each pass makes one open attempt. With 8 retries and 1000 ms this means up to 8
            // attempts and about 8 seconds of sleeping on the watcher's event thread. Zero or
            // negative retries make no attempt and report the file as in use.
            while (retries-- > 0)
            {
                // The open asks for read and write access, so it fails while another process holds
                // the file in a way that blocks that. Success means the file can be read now.
                try
                {
                    // try to open file read/write only if no exception exit, else wait and try again
                    using (new FileStream(pathfilename, FileMode.Open))
                    {
                        return false;
                    }
                }
                catch (IOException ioe)
                {
                    errorMsg = ioe.Message;
                    // A file that vanished between attempts is reported as in use without waiting,
                    // so the caller skips it.
                    if (File.Exists(pathfilename))
                        System.Threading.Thread.Sleep(delay_msec);
                    else
                        return true;
                }
            }
            // All attempts failed while the file still existed; errorMsg holds the last
            // IOException message.
            return true;
        }

        /// <summary>
        /// Establish Data Tiers
        /// </summary>
        protected override void EstablishDataTiers()
        {
            // ProviderRef returns mProviderFile, so the base tiers are set up only after
            // EstablishProvider has created the file provider.
            mProviderFile = ProviderRef as ProviderFile;

            if(mProviderFile != null)
                base.EstablishDataTiers();

        }

        /// <summary>
        /// Called to return a custom setup interface.  The created interface inherits
        /// from a form.  The interface is used for BSTier specific setup.  A user can 
        /// perform special setup that otherwise would not be available.
        /// </summary>
        /// <returns>A data setup interface is returned.</returns>
        protected override IBSTierSetup  InvokeBSTierSetup()
        {
            return null;
        }

        /// <summary>
        /// Establishes the ISetupParams Setup(), Export(), and Import() arguments.
        /// </summary>
        /// <returns>ISetupParams is returned</returns>
        protected override ISetupParams EstablishSetupParams()
        {
            // One object serves as browser, monitor, setup and file parameters, so a change made
            // through any reference is seen by all of them.
            mMonBrParam = new MonitorBrowserParam();  // create BrowserParam object
            mSmplBrParam = mMonBrParam;
            mISetupParams = mMonBrParam;
            mFileParams = mMonBrParam;
            return mISetupParams;
        }

        /// <summary>
        /// Establish method used when BSTier is called by an associated IIO interface
        /// </summary>
        /// <param name="stream">stream containing an ISeupParams saved to stream.</param>
        /// <returns>ISetupParams is returned.</returns>
        protected override ISetupParams EstablishSetupParams(Stream stream)
        {
            // Read SampleBrowserParam instance from int stream
            try
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter =
                    new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Binder = new QueryParamsBinder();

                // A stream holding another type fails the cast. That and the listed failures
                // surface as BSTierException, and the stored references change only on success.
                mMonBrParam = (MonitorBrowserParam)formatter.Deserialize(stream);

                if (mMonBrParam == null)
                    throw new BSTierException("Failed reading Query Parameters");
            }
            catch (System.Runtime.Serialization.SerializationException serEx)
            {
                throw new BSTierException("Failed reading Query Parameters", serEx);
            }
            catch (System.Reflection.TargetInvocationException refEx)
            {
                throw new BSTierException("Failed reading Query Parameters", refEx);
            }
            catch (SystemException sysEx)
            {
                throw new BSTierException("Failed reading Query Parameters", sysEx);
            }

            if (mMonBrParam != null)
            {
                mSmplBrParam = mMonBrParam;
                mISetupParams = mMonBrParam;
                mFileParams = mMonBrParam;
            }
            return mISetupParams;
        }

        protected override void EstablishDepSessionObjects()
        {
        }

        /// <summary>
        /// Get the database relationship interface from the DataManager
        /// </summary>
        /// <param name="dbCon"></param>
        /// <returns></returns>
        public override void EstablishProvider(DBConnection dbCon)
        {
            // Path and extension are taken only from a file connection; other connection types
            // keep the previous values.
            DBConFile dbCF = dbCon as DBConFile;
            if (dbCF != null)
            {
                mFilePath = dbCF.Path;
                mFileExt = dbCF.FileExtension;
            }
            mProviderFile = new ProviderFile();  // Get DBRel object interface	

            // Register reference so it can return its IDisposable interface.
            SetProviderRef = mProviderFile;

            if (mProviderFile == null)
                throw new BSTierException("Failed to get a valid database provider");

        }  // END EstablishProvider()

        /// <summary>
        /// Fill the BSTier data set
        /// </summary>
        /// <returns></returns>
        protected override DataSet GetData()
        {
            // Monitor data comes from base.GetData in GetMonitorData; this override only supplies
            // an empty set.
            return new DataSet();

        }  // END GetData()

        #endregion


        #region Protected Methods

        /// <summary>
        /// Apply filters to the input DataTable to build an ArrayList containing only specific sample ids.
        /// </summary>
        /// <param name="sampleIDs">ArrayList containing sampleIDs to process</param>
        /// <param name="sampleIdIndex">sample id column index</param>
        protected void ApplyFilters(ArrayList sampleIDs, int sampleIdIndex)
        {
            // Requires mSmplBrParam to implement IMonitorParam. If FilterColNames returns null, or
            // any filter column is missing from the file's table, no ids are added and the file
            // yields no samples.
            bool rt = true;
            IMonitorParam monParam = mSmplBrParam as IMonitorParam;

            string[] filterNames = monParam.FilterList.FilterColNames();
            if (filterNames != null)
            {
                foreach (string val in filterNames)
                {
                    if (!mMonTbl.Columns.Contains(val))
                    {
                        rt = false;
                        break;
                    }
                }
                if (rt)
                {
                    // The shared view is bound to the current table only for this call. The
                    // finally block detaches it so the next file starts with no leftover filter or
                    // table.
                    mDataView.Table = mMonTbl;
                    string filter;
                    try
                    {
                        filter = monParam.FilterList.BuildDataViewFilters();
                        mDataView.RowFilter = filter;

                        if (mDataView.Count > 0)
                        {
                            for (int i = 0; i < mDataView.Count; i++)
                            {
                                // Adds the id column value (line position or SamplesID) of each
                                // row that passes the filter.
                                sampleIDs.Add(mDataView[i][sampleIdIndex]);
                            }
                        }
                    }
                    catch (System.Data.EvaluateException expEx)
                    {// invalid expression
                        // Filter errors count like other monitor errors, so a bad expression
                        // produces at most four messages until the count resets.
                        mErrorOverrunCnt++;
                        if (mErrorOverrunCnt < mErrorOverrunMax)
                            SendMonitorMessage(new MonitorMsgEventArg("Monitor Filter - Invalid Expression " + expEx.Message));
                    }
                    catch (System.Data.DataException dbEx)
                    {
                        mErrorOverrunCnt++;
                        if (mErrorOverrunCnt < mErrorOverrunMax)
                            SendMonitorMessage(new MonitorMsgEventArg("Monitor Filter - " + dbEx.Message));
                    }
                    catch (SystemException sysEx)
                    {
                        mErrorOverrunCnt++;
                        if (mErrorOverrunCnt < mErrorOverrunMax)
                            SendMonitorMessage(new MonitorMsgEventArg("Monitor Filter - " + sysEx.Message));
                    }
                    finally
                    {
                        mDataView.RowFilter = null;
                        mDataView.Table = null;
                    }
                }
            }
        }

        /// <summary>
        /// Protected Method returns the BrowserSelectionDlg
        /// </summary>
        /// <returns></returns>
        protected virtual BrowserSelectionDlg GetBrowserDlg()
        {
            return new MonitorBrowserDlg(this, mISetupParams, this);
        }
        #endregion Protected Methods


        #region FileSystemWatcher Events

        /// <summary>
        /// Fires when a file has been renamed to a valid monitor file type
        /// </summary>
        protected void FileOnRenamed(object sender, RenamedEventArgs e)
        {
            // A rename matching the watched filter is handled like a write.
            ProcessFile(e.FullPath);
        }


        /// <summary>
        /// Fires when the file updates
        /// </summary>
        protected void FileOnChanged(object sender, FileSystemEventArgs e)
        {
            ProcessFile(e.FullPath);
        }

        /// <summary>
        /// Processes the file if not already done.
        /// </summary>
        /// <param name="fullPath"></param>
        protected void ProcessFile(string fullPath)
        {
            // Events can arrive for a file that was already moved or deleted, for example by an
            // archive step.
            if (!File.Exists(fullPath))
                return;

            // process file if not in use, file date has changed, and not processed
            string msgEx;
            // Blocks for up to about 8 seconds while the file stays locked.
            if (FileInUse(fullPath, 8, 1000, out msgEx))
            {
                mErrorOverrunCnt++;
                if (mErrorOverrunCnt < mErrorOverrunMax)
                {
                    if (File.Exists(fullPath))
                        SendMonitorMessage(new MonitorMsgEventArg(
                            string.Format("Failed to open file. File might be in use by another process. File - {0}\n{1}",
                                    fullPath, msgEx)));
                    else
                        SendMonitorMessage(new MonitorMsgEventArg(
                            string.Format("File does not exist. You might have 2 or more Monitors running with the same path/file and delete enabled. File - {0}\n{1}",
                                    fullPath, msgEx)));
                }
                return;
            }

            DateTime lastWrite = File.GetLastWriteTime(fullPath);
            // The watcher often raises several Changed events for one write; comparing last write
            // times lets only the first of them through. mFileDate is updated before processing,
            // so a failed read is not retried until the file is written again.
            if (mFileDate.CompareTo(lastWrite) == 0)
                return;             // process each update only once

            mFileDate = lastWrite;

            // DetermineFilesToProcess and GetDataAndProcess set these flags. While any of them is
            // set, a new event only counts the pending file and may warn of an overrun instead of
            // starting another read.
            if (!mDataEvalInProgress && !mGetDataInProgress && !mProcessingData)
            {
                DetermineFilesToProcess(fullPath);
                // Cleared so that the EntireFile archive step below runs unless GetDataAndProcess
                // archives the file first.
                mIsFileArchived = false;

                // Checked again after the file is read. A file that yields no sample ids (no id
                // column, no rows, or every row filtered out) is not sent on.
                if (!mDataEvalInProgress && !mGetDataInProgress && !mProcessingData && mSmplBrParam.SampleIDs.Count > 0)
                    GetDataAndProcess(fullPath);
                else
                {
                    // Counts files that produced samples but could not be sent. LinePosition mode
                    // warns once the count exceeds the requested count, e.g. the fourth pending
                    // file when 3 are requested; EntireFile mode warns on the first one.
                    if (mSmplBrParam.SampleIDs.Count > 0)
                        mUnProcessedSampleCnt++;

                    // process files faster than requested
                    if ((mMonitorFileParam.MonitorFile_Type == MonitorFileParams.MonitorFileType.LinePosition && mUnProcessedSampleCnt > mRequestedSampleCnt) ||
                        (mMonitorFileParam.MonitorFile_Type == MonitorFileParams.MonitorFileType.EntireFile && mUnProcessedSampleCnt > 0))
                    {
                        // The message fills {0} with this file's sample id count and {1} with the
                        // requested count.
                        mErrorOverrunCnt++;
                        if (mErrorOverrunCnt < mErrorOverrunMax)
                            SendMonitorMessage(new MonitorMsgEventArg(
                                string.Format("Requested sample count of {1} has been exceeded and could result in a processing delay. Samples pending - {0}.\n" +
                                "Possible causes - \n" +
                                "1. Something has interupted the processing of the last Monitor set of samples, such as a request for user input, or\n" +
                                "2. Another long-running LabSpeed operation was started in a different Session, such as loading a large number of samples.",
                                            mSmplBrParam.SampleIDs.Count, mRequestedSampleCnt)));
                    }
                }

                // Archive file if in flat file mode
                if (File.Exists(fullPath) && !mIsFileArchived && mMonitorFileParam.MonitorFile_Type == MonitorFileParams.MonitorFileType.EntireFile)
                {
                    try
                    {
                        // Set before archiving so a failing archive is not tried again for this
                        // event. The file is deleted only when IsArchive is set, whereas
                        // GetDataAndProcess always deletes after archiving.
                        mIsFileArchived = true;
                        mFileArch.ArchiveFile(fullPath);
                        if (mMonitorFileParam.IsArchive)
                            mFileArch.DeleteFile(fullPath);
                    }
                    catch (BSTierException e)
                    {
                        mErrorOverrunCnt++;
                        mDataEvalInProgress = false;
                        if (mErrorOverrunCnt < mErrorOverrunMax)
                            SendMonitorMessage(new MonitorMsgEventArg(e));
                    }
                }
            }
        }

        private void DetermineFilesToProcess(string fullPath)
        {
            mDataEvalInProgress = true;
            // The file list is reduced to just the changed file, and the previous sample ids and
            // EOF line counts are cleared, so GetBrowserData reads only this file.
            mFileParams.FileListClear();
            mFileParams.SampleIDs.Clear();
            mFileParams.EOFLineCntClear();
            mFileParams.FileListAdd(fullPath);
            mDataEvalInProgress = false;

            try
            {
                DataSet ds = GetBrowserData();

                mMonTbl = ds.Tables[mSmplTblName];

                if (mMonTbl != null)
                {
                    if (mMonTbl.Rows.Count > 0)
                    {
                        int SampleIdIndex;

                        // Text files key samples by line position and XML files by SamplesID, the
                        // same key SetupMonitorQuery sets for XML. A missing column leaves
                        // SampleIDs empty, so nothing is sent.
                        if (!mMonBrParam.IsXML)
                            SampleIdIndex = mMonTbl.Columns.IndexOf("LinePos");
                        else
                            SampleIdIndex = mMonTbl.Columns.IndexOf("SamplesID");

                        if (SampleIdIndex != -1)
                        {
                            // Every row becomes a sample unless SetupMonitor created a filter view
                            // and filters are still defined.
                            if (mDataView == null || mMonBrParam.FilterList.Count == 0)
                                foreach (DataRow dr in mMonTbl.Rows)
                                    mFileParams.SampleIDs.Add(dr[SampleIdIndex]);
                            else
                                ApplyFilters(mFileParams.SampleIDs, SampleIdIndex);
                        }
                    }
                }
            }
            catch (BSTierException bste)
            {
                mErrorOverrunCnt++;
                mDataEvalInProgress = false;
                if (mErrorOverrunCnt < mErrorOverrunMax)
                    SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed getting Monitor Data", bste)));
            }
            catch (SystemException se)
            {
                mErrorOverrunCnt++;
                mDataEvalInProgress = false;
                if (mErrorOverrunCnt < mErrorOverrunMax)
                    SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed getting Monitor Data", se)));
            }
            finally
            {
                mDataEvalInProgress = false;
            }
        }

        private void GetDataAndProcess(string fullPath)
        {
            // Get Data and Invoke Delegate
            mGetDataInProgress = true;
            mProcessingData = true;
            try
            {
                if (mDelegateNewData != null)
                {
                    // Only reached when a new-data delegate is set; with none, nothing is read and
                    // the error count keeps its value.
                    mErrorOverrunCnt = 0;
                    if (!mIsMonitorRT)
                    {
                        // Shares mGetDataLock with GetMonitorDataUI, so an RT read from the UI
                        // waits until this file read ends.
                        lock (mGetDataLock)
                        {
                            mUnProcessedSampleCnt = 0;
                            GetMonitorData();
                            mGetDataInProgress = false;
                        }

                        // Archive file
                        try
                        {
                            // A successful archive is always followed by a delete here, whatever
                            // IsArchive says.
                            mIsFileArchived = true;
                            mFileArch.ArchiveFile(fullPath);
                            mFileArch.DeleteFile(fullPath);   // a file that failed to archive is kept
                        }
                        catch (BSTierException bste)
                        {
                            mErrorOverrunCnt++;
                            mDataEvalInProgress = false;
                            if (mErrorOverrunCnt < mErrorOverrunMax)
                                SendMonitorMessage(new MonitorMsgEventArg(bste));
                        }

                        mSmplTbl = mMonDS.Tables[mSmplTblName];
                        if (mSmplTbl != null)
                        {
                            // Pending counts are reported only when more than one sample is
                            // requested.
                            if (mDelegatePendingCnt != null && mRequestedSampleCnt > 1)
                                mDelegatePendingCnt(new MonitorStatEventArg(mSmplTbl.Rows.Count));

                            // Data is held until enough rows accumulate. With 10 requested, 7 rows
                            // only update the pending count; with 1 requested, any row is sent. A
                            // requested count of 0 or less never sends here.
                            if ((mRequestedSampleCnt > 1 && mSmplTbl.Rows.Count >= mRequestedSampleCnt) || (mRequestedSampleCnt == 1 && mSmplTbl.Rows.Count > 0))
                            {
                                mMonitorDataEventArg.Init(MonitorAcqType.OnDataAcq, true);
                                mDelegateNewData(mMonitorDataEventArg);
                                // The data set is replaced only when the consumer marks it
                                // Processed; otherwise the current rows stay in mMonDS.
                                if (mMonitorDataEventArg.MonDataState == MonitorDataState.Processed)
                                    mMonDS = new DataSet();

                                mProcessingData = false;
                            }
                        }
                    }
                    else
                    {
                        // In RT mode, the first event after mDataSet is emptied reads the file and
                        // restarts AppendId at 0. Later events only raise an OnTimer notice and
                        // leave reading to GetMonitorDataUI.
                        if (mDataSet.Tables.Count == 0)
                        {
                            AppendId = 0;
                            lock (mGetDataLock)
                            {
                                GetMonitorData();
                                mGetDataInProgress = false;
                            }

                            mMonitorDataEventArg.Init(MonitorAcqType.OnDataAcq, true);
                            mDelegateNewData(mMonitorDataEventArg);
                            mProcessingData = false;
                        }
                        else
                        {
                            mMonitorDataEventArg.Init(MonitorAcqType.OnTimer, true);
                            mDelegateNewData(mMonitorDataEventArg);
                            mProcessingData = false;
                        }
                    }

                    if(mTest)
                        mLastProcID = mTestLastId;
                }
            }
            catch (DataTierException dtEx)
            {
                mErrorOverrunCnt++;
                if (mErrorOverrunCnt < mErrorOverrunMax)
                    this.SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed getting Monitor Data", dtEx)));
            }
            catch (BSTierException bste)
            {
                mErrorOverrunCnt++;
                if (mErrorOverrunCnt < mErrorOverrunMax)
                    this.SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed getting Monitor Data", bste)));
            }
            catch (SystemException sysEx)
            {
                mErrorOverrunCnt++;
                if (mErrorOverrunCnt < mErrorOverrunMax)
                    this.SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed getting Monitor Data", sysEx)));
            }
            finally
            {
                // Always cleared, so a failure or an unmet sample count cannot block later file
                // events.
                mGetDataInProgress = false;
                mProcessingData = false;
            }
        }

        /// <summary>
        /// Get Monitored data
        /// </summary>
        /// <returns></returns>
        protected bool GetMonitorData()  // Caller controls Producer thread and signals when any data added
        {
            bool rt = false;

            try
            {
                // On failure mMonDS keeps its previous contents and false is returned. Exception
                // types other than these two reach the caller.
                mMonDS = base.GetData();

                rt = true;
            }
            catch (DataTierException dbEx)
            {
                mErrorOverrunCnt++;
                if (mErrorOverrunCnt < mErrorOverrunMax)
                    this.SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed getting instrument Data", dbEx)));
            }
            catch (BSTierException bste)
            {
                mErrorOverrunCnt++;
                if (mErrorOverrunCnt < mErrorOverrunMax)
                    this.SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed getting instrument Data", bste)));
            }

            return rt;
        }

        #endregion FileSystemWatcher Events


        #region Public Monitor Methods

        /// <summary>
        /// Get monitor data based on monitor type, RT = DataSet of only the current sample, else
        /// return whole DataSet
        /// </summary>
        /// <returns></returns>
        public bool GetMonitorDataUI ()
        {
            bool rt = false;

            // RT mode advances the append state and id before reading the current sample. The lock
            // makes the read wait for any file processing that holds mGetDataLock.
            if (mIsMonitorRT)
            {
                AppendState();
                AppendSetup();
                base.AppendId++;
                AppendDefault();
                // Wait for file processing to end
                lock (mGetDataLock)
                {
                    rt = GetMonitorData();
                    mGetDataInProgress = false;
                }
            }
            else
            {
                // Non-RT mode hands over everything gathered so far and starts an empty set for
                // the next files.
                mDataSet = mMonDS;
                mMonDS = new DataSet();
                rt = true;
            }

            return rt;
        }

        /// <summary>
        /// try to send any pending data
        /// </summary>
        /// <returns></returns>
        public bool GetMonitorDataPending()
        {
            bool rt = false;

            // Skipped while a file read is in progress. The new-data delegate is called without a
            // null check, so SetNewDataDelegate must have been called first.
            if (!mGetDataInProgress)
            {
                mSmplTbl = mMonDS.Tables[mSmplTblName];
                if (mSmplTbl != null)
                {
                    if (mSmplTbl.Rows.Count > 0)
                    {
                        mDataSet = mMonDS;
                        mMonDS = new DataSet();
                        mMonitorDataEventArg.Init(MonitorAcqType.OnDataAcq, false);
                        mDelegateNewData(mMonitorDataEventArg);
                        mProcessingData = false;
                        rt = true;
                    }
                }
            }
            return rt;
        }


        /// <summary>
        /// Get the Session object that does IBSTier
        /// </summary>
        /// <returns></returns>
        public override object GetDepSessionObject()
        {
            return this;
        }

        /// <summary>
        /// Set the New Data Delegate in the BSTier.  The BSTier is responsible to call the delegate 
        /// at some period in time.
        /// </summary>
        /// <param name="newdata"></param>
        /// <returns></returns>
        public bool SetNewDataDelegate(MonNewDataHandler newdata)
        {
            // the validity of the delegate is to be done by the session
            if (mDelegateNewData == null)
            {
                // Only the first delegate is kept; later calls return false and leave it in place.
                mDelegateNewData = newdata;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Set the New Message String Delegate in the BSTier.
        /// </summary>
        /// <param name="messageHandle"></param>
        /// <returns></returns>
        public bool SetMessageDelegate(MonMessageHandler messageHandle)
        {
            // the validity of the delegate is to be done by the session
            if (mDelegateMessage == null)
            {
                // Only the first message delegate is kept; later calls return false.
                mDelegateMessage = messageHandle;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Set the New Pending Data Count Delegate in the BSTier.  The BSTier is responsible to call the delegate 
        /// at some period in time.
        /// </summary>
        /// <param name="cntHandler"></param>
        /// <returns></returns>
        public bool SetPendingCntDelegate(MonPendingCntHandler cntHandler)
        {
            if (mDelegatePendingCnt == null)
            {
                // Only the first pending-count delegate is kept; later calls return false.
                mDelegatePendingCnt = cntHandler;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Start monitoring file
        /// </summary>
        /// <returns></returns>
        public bool StartMonitoring()
        {
            try
            {
                // Resets every in-progress flag and the error count, so a monitor stopped in the
                // middle of a read can start again.
                mMonTbl.Clear();
                mGetDataInProgress = false;
                mDataEvalInProgress = false;
                mProcessingData = false;
                mErrorOverrunCnt = 0;
                mMonDS = new DataSet();
                mFileWatcher.EnableRaisingEvents = true;
                // This baseline only matters for the duplicate check in ProcessFile; any later
                // write time differs from it.
                mFileDate = DateTime.Now;
            }
            catch (DataTierException dtEx)
            {
                if (mDelegateMessage != null)
                    this.SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failure starting file monitor. The Monitor file path might not exist", dtEx)));
            }
            finally
            {
                // Both mIsMonitorStarted and the return value reflect whether the watcher actually
                // raises events.
                mIsMonitorStarted = mFileWatcher.EnableRaisingEvents;
            }
            return mFileWatcher.EnableRaisingEvents;
        }

        /// <summary>
        /// Stopping monitoring
        /// </summary>
        /// <returns></returns>
        public bool StopMonitoring()
        {
            try
            {
                mFileWatcher.EnableRaisingEvents = false;
            }
            catch (IOException ioEx)
            {
                throw new BSTierException("Failure stopping file monitor", ioEx);
            }
            catch (Exception ex)
            {
                throw new BSTierException("Failure stopping file monitor", ex);
            }

            mIsMonitorStarted = false;
            // Returns the watcher state, so false means monitoring has stopped.
            return mFileWatcher.EnableRaisingEvents;
        }

        /// <summary>
        /// Returns the file monitor status
        /// </summary>
        /// <returns></returns>
        public bool MonitorStatus()
        {
            mIsMonitorStarted = mFileWatcher.EnableRaisingEvents;
            return mFileWatcher.EnableRaisingEvents;
        }

        /// <summary>
        /// Setup the Monitor
        /// </summary>
        /// <param name="isMonRT"></param>
        /// <param name="interval"></param>
        /// <param name="sampleCnt"></param>
        /// <param name="monParams"></param>
        public void SetupMonitor(bool isMonRT, int interval, int sampleCnt, object monParams)
        {
            mRequestedSampleCnt = sampleCnt;
            // When monParams is not a MonitorFileParams, only the requested count changes; RT
            // mode, the watcher and the filter view keep their old state.
            mMonitorFileParam = monParams as MonitorFileParams;

            if (mMonitorFileParam != null)
            {
                mIsMonitorRT = isMonRT;
                mFileArch.UpdateMonitorFileParams(mMonitorFileParam);

                try
                {
                    mFileWatcher.Path = mMonitorFileParam.MonitorFilePath;
                    mFileWatcher.Filter = mMonitorFileParam.MonitorFileName;
                    mFileWatcher.IncludeSubdirectories = mMonitorFileParam.IncludeSubDirs;
                    // Only Renamed and Changed are handled, so notice is limited to name changes
                    // and writes.
                    mFileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                    // Removing first keeps repeated setup calls from attaching the handlers twice;
                    // removing a handler that is not attached does nothing.
                    mFileWatcher.Renamed -= new RenamedEventHandler(FileOnRenamed);
                    mFileWatcher.Changed -= new FileSystemEventHandler(FileOnChanged);
                    mFileWatcher.Renamed += new RenamedEventHandler(FileOnRenamed);
                    mFileWatcher.Changed += new FileSystemEventHandler(FileOnChanged);
                }
                catch (Exception ex)
                {
                    throw new BSTierException("Failure initializing file monitor. The file path might not exist ", ex);
                }

                // A filter view exists only while filters are defined, and DetermineFilesToProcess
                // skips ApplyFilters when it is null. Requires mSmplBrParam to implement
                // IMonitorParam.
                mDataView = null;
                IMonitorParam monParam = mSmplBrParam as IMonitorParam;

                if (monParam.FilterList != null && monParam.FilterList.Count > 0)
                    mDataView = new DataView();
            }
        }

        /// <summary>
        /// Not used by File Monitor
        /// </summary>
        /// <param name="isMonRT"></param>
        /// <param name="interval"></param>
        /// <param name="sampleCnt"></param>
        public void SetupMonitor(bool isMonRT, int interval, int sampleCnt)
        {
            throw new BSTierException("Invalid SetupMonitor called for File Monitor");
        }

        /// <summary>
        /// Method called from session client
        /// </summary>
        /// <returns></returns>
        public virtual bool SetupMonitorQuery()
        {
            bool rt = false;
            BrowserSelectionDlg dlgSBD = null;
            SelectFiles selFile = new SelectFiles();
            // The file chooser sets IsXML, which the browser's constructor reads, so it comes first
            bool filesChosen = mProviderFile != null && selFile.GetFiles(mFileParams, mFilePath, mFileExt);
            dlgSBD = GetBrowserDlg();

            if (dlgSBD != null)
            {
                dlgSBD.IsMonitor = true;
                // The current parameters are saved before the dialog can change them, and restored
                // from this copy when the dialog is not confirmed.
                mSaveBrwParams = new MemoryStream();
                mSmplBrParam.Save(mSaveBrwParams);
                IMonitorParam monParam = mSmplBrParam as IMonitorParam;
                dlgSBD.FilterList = monParam.FilterList;

                if (mProviderFile != null)
                {
                    if (filesChosen)
                    {
                        if(mFileParams.IsXML)
                            dlgSBD.ManualSelectKey = "SamplesID";

                        // Lets pending window messages from the file dialog be handled before the
                        // modal browser opens.
                        Application.DoEvents();
                        dlgSBD.ShowDialog();
                        rt = dlgSBD.GetStatus();
                        if (!rt)
                        {
                            if (mSaveBrwParams != null && mSaveBrwParams.Length > 0)
                            {
                                try
                                {
                                    // Rewinds after Save so deserialization reads from the start.
                                    mSaveBrwParams.Position = 0;
                                    BaseISetupParams = EstablishSetupParams(mSaveBrwParams);
                                }
                                catch (BSTierException bste)
                                {
                                    mErrorOverrunCnt++;
                                    mDataEvalInProgress = false;
                                    if (mErrorOverrunCnt < mErrorOverrunMax)
                                        SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed restoring Monitor browser parameters", bste)));

                                }
                                catch (SystemException sysEx)
                                {
                                    mErrorOverrunCnt++;
                                    mDataEvalInProgress = false;
                                    if (mErrorOverrunCnt < mErrorOverrunMax)
                                        SendMonitorMessage(new MonitorMsgEventArg(new BSTierException("Failed restoring Monitor browser parameters", sysEx)));

                                }
                                finally
                                {
                                    // Closing and nulling here makes the check after this block
                                    // skip a second close.
                                    if (mSaveBrwParams != null)
                                    {
                                        mSaveBrwParams.Close();
                                        mSaveBrwParams = null;
                                    }
                                }
                            }
                        }
                    }
                }
                // Covers the paths where the dialog was confirmed or never shown.
                if (mSaveBrwParams != null)
                {
                    mSaveBrwParams.Close();
                    mSaveBrwParams = null;
                }
                dlgSBD.Dispose();
            }

            return rt;
        }

        /// <summary>
        /// Send monitor message
        /// </summary>
        /// <param name="evArg"></param>
        protected void SendMonitorMessage(MonitorMsgEventArg evArg)
        {
            if (mDelegateMessage != null)
            {
                lock (mMsgLock)
                {
                    mDelegateMessage(evArg);
                }
            }
        }

        /// <summary>
        /// Send monitor message
        /// </summary>
        /// <param name="msg"></param>
        public override void AddMonitorMessage(string msg)
        {
            MonitorMsgEventArg evArg = new MonitorMsgEventArg(msg);
            SendMonitorMessage(evArg);
        }

        /// <summary>
        /// Send monitor message
        /// </summary>
        /// <param name="msg"></param>
        public override void AddMonitorSampleStatus(string msg)
        {
            MonitorMsgEventArg evArg = new MonitorMsgEventArg(msg, true);
            SendMonitorMessage(evArg);
        }

        /// <summary>
        /// Clean up file watcher.
        /// </summary>
        public void MonitorDispose()
        {
            // Events are turned off before disposing so no handler starts during teardown. The
            // watcher is null afterwards, so no start, stop or status call may follow.
            mFileWatcher.EnableRaisingEvents = false;
            mFileWatcher.Dispose();
            mFileWatcher = null;
            Dispose(true);
        }

        public virtual void MonitorBrowser(DataSet ds)
        {
        }

        public virtual void MonitorSaveBrParams(DataSet ds)
        {
            IMonitorParam monParam = mSmplBrParam as IMonitorParam;

            // An empty filter list is removed so the saved parameters carry no filters, and
            // SetupMonitor then creates no filter view.
            if (monParam.FilterList != null && monParam.FilterList.Count == 0)
            {
                monParam.DeleteFilterList();
            }
        }


        #endregion Public Monitor Methods

    }  // END class BSTMonitor


    /// <summary>
    /// Summary description for SelectFiles.
    /// </summary>
    public class SelectFiles : IBSTierSetup
    {
        private bool mStatus;    // true if Dialog entries were updated

        public SelectFiles()
        {
        }

        /// <summary>
        /// Lets the user select one or more result files and stores them in the file parameters
        /// </summary>
        /// <returns></returns>
        public bool GetFiles(FileParams fileParams, string filePath, string fileExt)
        {
            bool rt = false;

            OpenFileDialog openFD = new OpenFileDialog();
            openFD.Multiselect = true;
            // Set before the dialog and kept even on cancel. The comparison ignores case, so "xml"
            // also counts. fileExt must not be null.
            fileParams.IsXML = fileExt.ToUpper() == "XML";
            openFD.Filter = string.Format("MelvoTor XRF Result Files (*{0}) | *{0}", fileExt);

            // Falls back to C:\ when the configured folder does not exist.
            if (System.IO.Directory.Exists(filePath))
                openFD.InitialDirectory = filePath;
            else
                openFD.InitialDirectory = @"C:\";

            openFD.Title = "Select Multiple MelvoTor XRF Result Files";

            if (openFD.ShowDialog() == DialogResult.OK)
            {
                // The stored file list is replaced only when the user confirms at least one file,
                // and it is then sorted.
                if (openFD.FileNames.Length > 0)
                {
                    fileParams.FileListClear();
                    foreach (string filename in openFD.FileNames)
                        fileParams.FileListAdd(filename);
		            
                    fileParams.FileListSort();
                    rt = true;
                }
            }
            else
                rt = false;

            openFD.Dispose();
            // Kept for GetStatus.
            mStatus = rt;
            return rt;
        }

        /// <summary>
        /// Execute the method.  In a derived dialog class, you can invoke a
        /// StartPosition=CenteredParent or other non-model dialog (if no BSTier methods call
        /// back into the Session Client or Server).
        /// </summary>
        public void Execute()
        {
        }

        public bool GetStatus()
        {
            return mStatus;
        }
    }


    /// <summary>
    /// Summary description for Provider
    /// </summary>
    public class ProviderFile : ProviderFileTxt
    {
        private IGetData iGetData;


        public ProviderFile()
        {
        }  // END Constructor


        public string GetFilename
        {
            // For this provider the connection string is the file name.
            get { return Connection; }
        }

        /// <summary>
        /// Return a IDataTier in an IoInterface Event.  The BSTierIO class will release the
        /// object using IDisposable to free native resources.  In this case no 
        /// native allocations, so we will simply null our reference.
        /// Method returns a IGetData.  The events EventIOObj will be set to a ReadIO object type.
        /// If a write is performed, the events EventIOObj will be a WriteIO type.
        /// </summary>
        /// <returns></returns>
        public IGetData GetSampleFile()
        {
            // Returns null until a connection is set; each call replaces the stored reader.
            if (Connection != null)
            {
                iGetData = new SampleFile(Connection);  // Get DBRel object interface	
                // Connection error detail is restricted whenever the provider reports critical
                // encryption.
                iGetData.RestrictConnectionErrorMsg = base.IsCriticalEncryption;
                return iGetData;
            }
            return null;
        }

        /// <summary>
        /// Return a IDataTier in an IoInterface Event.  The BSTierIO class will release the
        /// object using IDisposable to free native resources.  In this case no 
        /// native allocations, so we will simply null our reference.
        /// Method returns a IGetData.  The events EventIOObj will be set to a ReadIO object type.
        /// If a write is performed, the events EventIOObj will be a WriteIO type.
        /// </summary>
        /// <returns></returns>
        public IGetData GetSampleXMLFile()
        {
            if (Connection != null)
            {
                iGetData = new PeldaRel.Data.SampleXMLFileSess(Connection);  // Get DBRel object interface	
                iGetData.RestrictConnectionErrorMsg = base.IsCriticalEncryption;
                return iGetData;
            }
            return null;
        }

        /// <summary>
        /// Return a generic purpose IDataTier in an IoInterface Event.  The BSTierIO class will release the
        /// object using IDisposable to free native resources.  In this case no 
        /// native allocations, so we will simply null our reference.
        /// </summary>
        /// <remarks>For the new DataTier interface, we will not name our returned interface,
        /// instead it is returned generically.</remarks>
        /// <returns></returns>
        public IGenPurpose GetGenPurpose()
        {
            if (Connection != null)
            {
                IGenPurpose iGenPurpose = new GenPurposeTxtFile(Connection);  // Get DBRel object interface	
                iGenPurpose.RestrictConnectionErrorMsg = base.IsCriticalEncryption;
                return iGenPurpose;
            }
            return null;
        }


    }  // END class Provider

}  // END namespace MelvoTor.Data
