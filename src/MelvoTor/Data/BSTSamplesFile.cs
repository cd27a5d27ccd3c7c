/*
 * Reads sample data from files for a search session and shapes it into a DataSet of Samples,
 * Elements and Singles tables. EstablishProvider captures the folder path and extension and
 * creates the file provider. One EstablishSetupParams overload then creates or deserializes the
 * FileParams object. InvokeBSTierSetup lets the user pick files and returns the next dialog.
 * GetBrowserData and GetData then pick a plain-text or XML reader, feed it each chosen file in
 * turn, and link the resulting tables. The shared mFileParams object carries both the selections
 * and the running counters (line count, sample index, current filename) that each per-file read
 * continues from.
 */
using System;
using System.Data;
using Topos.ToposExceptions;
using Sherpa.BSTierInterface;
using Sherpa.SherpaBSTier;
using Sherpa.DataTierInterface;
using Topos.DatabaseTypes;
using Topos.TPDataTier;
using Topos.TPDBConnection;

using PeldaRel.Data;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;                /* for deserialize for Browser Params only */
using System.Windows.Forms;

/*----------------------------------------------------------------------------------
BSTSample.cs; contains the functions related to quering the tables involved with
"Sample" search selections. Mainly tables 'Samples', 'Elements' and 'Singles'.
These tables contain most of the data on file after a scan.

"Elements" and "Singles" are "child(ren)" of "Samples", meaning they contain
ids which relate to the key ("parent") field in 'Samples'.

-------------------------------------------------------------------------------------*/

namespace MelvoTor.Data
{
    /// <summary>
    /// Every data read depends on mProviderFile and mFileParams, so EstablishProvider and one
    /// EstablishSetupParams overload must run before setup or any query.
    /// </summary>
    public class BSTSamplesFile : BSTier
    {
        /// <summary>
        /// Set by EstablishProvider, or through SetProviderRef, whose 'as' cast leaves it null for
        /// any Provider that is not a ProviderFile.
        /// </summary>
        private ProviderFile mProviderFile;
        /// <summary>
        /// Reader chosen on each query call from IsXML; it is set back to null only after a read
        /// loop finishes normally.
        /// </summary>
        private IGetData mIGetDataAnalyzer;
        /// <summary>
        /// Holds the user's file list, SampleIDs and element selection, and also the running state
        /// the readers update across files.
        /// </summary>
        protected FileParams mFileParams;

        /// <summary>
        /// Both EstablishSetupParams overloads point this at the same object as mFileParams.
        /// </summary>
        protected ISetupParams mISetupParams;
        /// <summary>
        /// Filled only from a DBConFile connection; InvokeBSTierSetup returns null while this or
        /// mFileExt is still null.
        /// </summary>
        protected string mFilePath;
        protected string mFileExt;

        public BSTSamplesFile()
        {
            mRequeryEnable = true;
            mAppendEnable = true;
        }

        #region Protected Class Properties

        protected override Provider ProviderRef
        {
            get { return mProviderFile; }
        }

        protected Provider SetProviderRef
        {
            set { mProviderFile = value as ProviderFile; }
        }

        protected virtual DataSet GetDataSet
        {
            // Returns a new, empty DataSet on every access, so normal and countsOnly reads in
            // GetData never build on earlier results.
            get { return new DataSet(); }               // affects 'Session' specifically
        }
        #endregion

        #region Protected Methods
        protected override void EstablishDataTiers()
        {
        }

        protected override void EstablishDepSessionObjects()
        {
            /*  Not applicable for Session Dependent, search objects only,
            and only where params are gathered thru a Query Param Dlg easily. */
        }

        // Local BSTier optionally may need it's own initalized ParamsObj.
        // Init is not implicitly (cos can't assume default Params set) so do it here.
        protected override ISetupParams EstablishSetupParams()
        {
            mFileParams = new FileParams();
            mISetupParams = mFileParams;
            return mFileParams;
        }

        protected override ISetupParams EstablishSetupParams(System.IO.Stream stream)
        {
            // The binder controls which types the stream may resolve to. A payload that is not a
            // FileParams fails the cast with InvalidCastException, a SystemException, so it is
            // also reported as a BSTierException.
            try {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Binder = new QueryParamsBinder();
                mFileParams = (FileParams)bf.Deserialize(stream);
                mISetupParams = mFileParams;
                // When the stream holds null, mFileParams and mISetupParams are already null by
                // the time this throws.
                if (mFileParams == null) throw new BSTierException("Failed reading Query Parameters");
            }
            catch (SerializationException e) {
                throw new BSTierException("Failed reading Query Parameters", e);
            }
            catch (TargetInvocationException e) {
                throw new BSTierException("Failed reading Query Parameters", e);
            }
            catch (SystemException e) {
                throw new BSTierException("Failed reading Query Parameters", e);
            }
            return mFileParams;
        }

        /// <summary>
        /// Returns null without provider, path and extension. It returns the SelectFiles form when
        /// GetFiles reports false, and otherwise a browser dialog bound to the same mFileParams
        /// that GetFiles filled.
        /// </summary>
        protected override IBSTierSetup InvokeBSTierSetup()
        {
            if ((mProviderFile != null) && (mFilePath != null) && (mFileExt != null))
            {
                SelectFiles SelectFilesForm = new SelectFiles();

                if (SelectFilesForm.GetFiles(mFileParams, mFilePath, mFileExt) == true)
                {
                    Application.DoEvents();		// single most, but not absolutely dependable QueryParamDlg display solution

                    BrowserSelectionDlg BrowserDlg = new BrowserSelectionDlg(this, mFileParams);
                    
                    // XML sessions key the browser on "SamplesID", the same column GetData uses to
                    // relate XML Samples to Elements.
                    if (mFileParams.IsXML == true)
                        BrowserDlg.ManualSelectKey = "SamplesID";
                    
                    return BrowserDlg;
                }
                return SelectFilesForm;
            }
            return null;
        }

        #endregion

        #region Protected Methods which include Db Specific Query Code

        /// <summary>
        /// Accepts normal, countsOnly and samples acquisition; any other type throws before any
        /// file is opened.
        /// </summary>
        public override DataSet GetBrowserData()
        {
            DataSet dataSet;
            if ((mAcquisitionType == AcquisitionType.normal) || (mAcquisitionType == AcquisitionType.countsOnly) ||
                 (mAcquisitionType == AcquisitionType.samples))
            {
                // For countsOnly and samples, elements the user left unselected are dropped from
                // the selection before reading.
                if ((mAcquisitionType == AcquisitionType.countsOnly) || (mAcquisitionType == AcquisitionType.samples))
                    mFileParams.GetElemSelect.ClearUnSelectedElements();

                dataSet = new DataSet();
                // Note that a provider left null by EstablishProvider's cast would fail here with
                // NullReferenceException, not a BSTierException.
                if (!mFileParams.IsXML)
                    mIGetDataAnalyzer = mProviderFile.GetSampleFile();
                else
                    mIGetDataAnalyzer = mProviderFile.GetSampleXMLFile();   // 'Browse' for 'Samples', only get XML file sample sessions which
                                                                            // if none are there, let Graph & Grid handle what happens next.
            }
            else {
                throw new BSTierException("Invalid or unsupported Data acquisition request for current Session");
            }

            try {
                if (!mFileParams.IsXML)
                {
                    SampleFile sFile = mIGetDataAnalyzer as SampleFile;
                    // With no files, or a reader of the wrong type, an empty DataSet is returned
                    // rather than null, unlike GetData.
                    if (sFile != null && mFileParams.GetFileCount > 0)
                    {
                        // Reset once before the loop, not per file, so LineCnt, the type list and
                        // EOF counters accumulate: after a 100-line file, the second file's reads
                        // continue from LineCnt as the reader left it.
                        mFileParams.LineCnt = 0;            // baseline count
                        mFileParams.TypeListClear();        // initialize session's param held Type List
                        mFileParams.EOFLineCntClear();      // ditto for lst of EOF Line counters 
                        foreach (string fname in mFileParams.GetFileList) {
                            // Reader and params both get the same name before each read so the
                            // reader's input and the params' Filename match.
                            sFile.SetFilename = fname;
                            mFileParams.Filename = fname;
                            mIGetDataAnalyzer.GetBrowserData(dataSet, mFileParams);
                        }
                        mIGetDataAnalyzer = null;
                    }
                }
                else {
                    SampleXMLFile sXMLFile = mIGetDataAnalyzer as SampleXMLFile;
                    if (sXMLFile != null && mFileParams.GetFileCount > 0)
                    {
                        mFileParams.LineCnt = 0;            // baseline count
                        mFileParams.TypeListClear();        // initialize session's param held Type List
                        mFileParams.EOFLineCntClear();      // ditto for lst of EOF Line counters 
                        foreach (string fname in mFileParams.GetFileList) {
                            sXMLFile.SetFilename = fname;
                            mFileParams.Filename = fname;
                            mIGetDataAnalyzer.GetBrowserData(dataSet, mFileParams);
                        }
                        mIGetDataAnalyzer = null;
                    }
                }
            }
            catch (DataTierException e) {
                throw new BSTierException("Failed getting Browser Data", e);
            }
            return dataSet;
        }

        /// <summary>
        /// For normal and countsOnly, reads into a fresh DataSet. For samples and preview, reads
        /// are appended into the existing mDataSet, which must already be non-null or the call
        /// throws.
        /// </summary>
        protected override DataSet GetData()
        {
            DataSet dataSet;
            if ((mAcquisitionType == AcquisitionType.normal) || (mAcquisitionType == AcquisitionType.countsOnly)) 
            {
                dataSet = GetDataSet;
                if (!mFileParams.IsXML)
                    mIGetDataAnalyzer = mProviderFile.GetSampleFile();
                else
                    mIGetDataAnalyzer = mProviderFile.GetSampleXMLFile();
            }
            else if ((mAcquisitionType == AcquisitionType.samples) ||
                    (mAcquisitionType == AcquisitionType.preview))
            {
                if (mDataSet != null) {
                    dataSet = mDataSet;
                    if (!mFileParams.IsXML)
                        mIGetDataAnalyzer = mProviderFile.GetSampleFile();
                    else
                        mIGetDataAnalyzer = mProviderFile.GetSampleXMLFile();
                }
                else  throw new BSTierException("Invalid or unsupported Data acquisition request for current Session");
            }
            else {
                throw new BSTierException("Invalid or unsupported Data acquisition request for current Session");
            }

            try {
                if (!mFileParams.IsXML)
                {
                    SampleFile sFile = mIGetDataAnalyzer as SampleFile;
                
                    if (sFile != null && mFileParams.GetFileCount > 0)
                    {
                        mFileParams.LineCnt = 0;            // initial setting for starting each file at line zero
                        // Sample numbering restarts at zero once per call and then runs on across
                        // all files in the list.
                        mFileParams.SampleIdx = 0;          // base session sampleid from 0 & each sample file using it's own filename

                        foreach (string fname in mFileParams.GetFileList) {
                            sFile.SetFilename = fname;
                            mFileParams.Filename = fname;
                            mIGetDataAnalyzer.GetSessionData(dataSet, mFileParams);  // pre-filtered/modified file list!
                        }
                        mIGetDataAnalyzer = null;
                        // Relations are added only when Samples and Elements both have rows, and
                        // the Singles relation only after the Samples-Elements one succeeded.
                        DataTable Samples = dataSet.Tables["Samples"];
                        DataTable Elements = dataSet.Tables["Elements"];

                        DataTable Singles;
                        if (Samples != null && Samples.Rows.Count > 0 && Elements != null && Elements.Rows.Count > 0) {
                            // Plain files join on SplID and ElemID, while the XML branch below
                            // joins on SamplesID and ElementsID.
                            AddRelation(dataSet, "Samples", "SplID", "Elements", "SplID", "Elements", false);
                            Singles = dataSet.Tables["Singles"];
                            if (Singles != null && Singles.Rows.Count > 0)
                                AddRelation(dataSet, "Elements", "ElemID", "Singles", "ElemID", "Singles", false);
                        }
                        // Marks all loaded rows as unchanged so later edits can be told apart from
                        // the initial load.
                        dataSet.AcceptChanges();
                    }
                    else
                        dataSet = null;
                }
                else {
                    SampleXMLFile sXMLFile = mIGetDataAnalyzer as SampleXMLFile;
                
                    // XML reads also need at least one entry in SampleIDs; otherwise the result is
                    // null.
                    if (sXMLFile != null && mFileParams.GetFileCount > 0 && mFileParams.SampleIDs.Count > 0)
                    {
                        mFileParams.LineCnt = 0;            // initial setting for starting each file at line zero
                        mFileParams.SampleIdx = 0;          // base session sampleid from 0 & each session sample file using it's own filename

                        // SampleIDs are 1-based positions in the file list: with three files, ID 1
                        // reads entry 0 and ID 3 reads entry 2, ID 4 is skipped, and a repeated ID
                        // reads the same file again.
                        foreach (int n in mFileParams.SampleIDs) {
                            if (n <= mFileParams.GetFileCount) {                // pseudo range check for an array
                                string fname = (string)(mFileParams.GetFileList[n-1]);
                                sXMLFile.SetFilename = fname;
                                mFileParams.Filename = fname;
                                mIGetDataAnalyzer.GetSessionData(dataSet, mFileParams);  // pre-filtered/modified file list!
                            }
                        }

                        mIGetDataAnalyzer = null;

                        DataTable Samples = dataSet.Tables["Samples"];
                        DataTable Elements = dataSet.Tables["Elements"];
                        
                        DataTable Singles;
                        if (Samples != null && Samples.Rows.Count > 0 && Elements != null && Elements.Rows.Count > 0) {
                            AddRelation(dataSet, "Samples", "SamplesID", "Elements", "SamplesID", "Elements", false);
                            Singles = dataSet.Tables["Singles"];
                            if (Singles != null && Singles.Rows.Count > 0)
                                AddRelation(dataSet, "Elements", "ElementsID", "Singles", "ElementsID", "Singles", false);
                        }
                        dataSet.AcceptChanges();
                    }
                    else
                        dataSet = null;
                }
            }
            catch (DataTierException e) {
                throw new BSTierException("Failed getting Session Data", e);
            }
            return dataSet;
        }
        #endregion

        #region Public Init Override Methods

        public override void EstablishProvider(DBConnection dbCon)
        {
            // Connections that are not DBConFile leave mFilePath and mFileExt as they were, so
            // setup stays unavailable until a file connection is given.
            DBConFile dbConFile = dbCon as DBConFile;
            if (dbConFile != null) {
                mFilePath = dbConFile.Path;
                mFileExt = dbConFile.FileExtension;
            }
            mProviderFile = new ProviderFile();
            if (mProviderFile == null) throw new BSTierException("Failed to get a valid file provider");
        }

        public override ProviderType[] GetProviderList()
        {
            // Reports a single provider type, Plugin.
            var pRef = new ProviderType[1];
            pRef[0] = ProviderType.Plugin;
            return pRef;
        }

        public override bool HasAddinConnectionHandler()
        {
            return false;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Requires EstablishProvider first. A DataTierException is rethrown with only its message,
        /// so the inner exception and stack are not kept.
        /// </summary>
        public override void TestConnection()
        {
            IGenPurpose genPurpose = mProviderFile.GetGenPurpose();
            try { genPurpose.TestConnection(); }
            catch (DataTierException d) { throw new BSTierException(d.Message); }
        }

        /// <summary>
        /// Always null, matching EstablishDepSessionObjects, which creates no session-dependent
        /// objects.
        /// </summary>
        public override object GetDepSessionObject()         // if any exist in Param Container, return them
        {
            return null;
        }
        #endregion
    }
}
