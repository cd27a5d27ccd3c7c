/*
 * Parses an XML result file into three DataTables of a caller's DataSet, with one row per sample,
 * per element result and per repeat (single) measurement, all keyed by negative auto-increment
 * IDs. GetData builds or adapts the tables, then walks the file with one shared XmlTextReader, and
 * each Process method consumes one level of the tree. A Result element yields a sample row. A
 * Measurements block with Count above 1 yields single rows, which the later Statistics element
 * rows claim by element name. Singles left unclaimed are removed. Outside browser mode, rows can
 * be held and added in a display order or filtered to a subset.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Globalization;

using Topos.TPDataTier;
using Sherpa.SherpaBSTier;
using LocalTPDataTier;

namespace PeldaRel.Data
{
    /// <summary>
    /// Class : SampleXMLFile
    /// 
    /// This class parses a XRF raw file - the file has an extension of .raw and schema of MelvavelXRFFileFormat.xsd 
    /// Implementation Notes
    /// ===========================
    /// 
    /// The Samples, Elements and Singles DataTables are created in the DataSet passed to GetData when they do not exist yet.
    /// 
    /// DataTable columns Names, Type and allow DBNull property are defined from property Columns of class DataTable.        
    /// </summary>
    public class SampleXMLFile : FileTxt
    {
        #region Protected Fields
        protected string mFilename;
        /// <summary>
        /// The Samples, Elements and Singles tables of the DataSet last passed to GetData; each
        /// Build method finds or creates one of them.
        /// </summary>
        protected DataTable mSplTbl;
        protected DataTable mElemTbl;
        protected DataTable mSingleTbl;
        /// <summary>
        /// Row builders, one per table. A record is opened with NewRecord, filled through
        /// FindAddCol and AddData, and ended with NewRecordEnd. NewRow exposes the pending row, so
        /// its key can be read before the record ends.
        /// </summary>
        protected MakeDataTbl mSampleData;
        protected MakeDataTbl mElemData;
        protected MakeDataTbl mSingleData;
        protected DBField mDBField;
        /// <summary>
        /// ID attribute of the last element measurement, or 1 when it is not an integer. It is
        /// written as SingleNum of each new single row until the matching element row renumbers
        /// those rows.
        /// </summary>
        protected int mSingleNum;
        protected int mElemDefaultID;
        /// <summary>
        /// Maps an element name to an ArrayList of this sample's single rows that no element row
        /// has claimed yet.
        /// </summary>
        protected Hashtable mElemNameHash;
        protected ArrayList mSingleRows;
        /// <summary>
        /// Seed and step for all three key columns, so new rows get keys -1, -2, -3 and so on.
        /// </summary>
        protected int mKeySeedIncValue = -1;
        protected MelvoTor.Data.FileParams mFileParams;
        protected bool mIncludePic = true;
        /// <summary>
        /// IDName of the ResultValues being read; held rows are stored under this key.
        /// </summary>
        protected string mCurrentElemName;
        /// <summary>
        /// When true, rows are ended as soon as they are built and element names go to mElemSelect.
        /// When false, the rules in mElemOrder and mElemSelect decide, so both must be set.
        /// </summary>
        protected bool mIsBrowser;
        protected int mSplIDOrd = -1; // used to capture the sample IDs as added

        protected ElementSelect mElemSelect;
        protected ElementOrder mElemOrder;
        /// <summary>
        /// Element names in display order, used both to order held rows and as the subset filter.
        /// </summary>
        protected ArrayList mDisplayOrderElements;
        /// <summary>
        /// Maps an element name to the held row of the current measurement. It is filled only when
        /// element order applies and is emptied by AddDisplayElementRows.
        /// </summary>
        protected Hashtable mElemDataRows;
        protected Hashtable mSingleDataRows;

        /// <summary>
        /// Shared cursor. Most Process methods return with it on the closing tag of what they
        /// consumed; the attribute readers leave it on an attribute, from which the caller's next
        /// Read moves on to the next node.
        /// </summary>
        protected XmlTextReader mReader;

        protected double mXMLVersion = Double.NaN;
        protected bool mIsService = true;
        #endregion Protected Fields

        #region Constructors
        /// <summary>
        /// Only the lookup tables are made here; the DataTables and the reader are created on each
        /// GetData call.
        /// </summary>
        public SampleXMLFile(string connection)
            : base(connection)
        {
            mElemNameHash  = new Hashtable();
            mElemDataRows = new Hashtable();
            mSingleDataRows = new Hashtable();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Sets the file to parse and keeps its file-name part for the Filename column; for a path
        /// ending in data\run1.raw, mFilename becomes run1.raw.
        /// </summary>
        public string SetFilename
        {
            set
            {
                Connection = value;
                mFilename = Path.GetFileName(Connection);
            }
        }

        /// <summary>
        /// Does the same as SetFilename.
        /// </summary>
        public string SetFilePathName
        {
            set
            {
                Connection = value;
                mFilename = Path.GetFileName(Connection);
            }
        }
        #endregion

        #region Private Methods
        private void BuildSamplesTbl(DataSet dataSet, bool isBrowser)
        {
            // An existing Samples table is reused, and only its key and HasPicture columns are
            // adjusted. The isBrowser argument is not read.
            mSplTbl = dataSet.Tables["Samples"];
            if (mSplTbl == null)
            {
                mSplTbl = new DataTable("Samples");
                dataSet.Tables.Add(mSplTbl);
                mSplTbl.Columns.Add("Name", typeof(String));
                mSplTbl.Columns.Add("Type", typeof(String));
                mSplTbl.Columns.Add("CorrType", typeof(String));
                mSplTbl.Columns.Add("Origin", typeof(String));
                mSplTbl.Columns.Add("DateTime", typeof(DateTime));
                mSplTbl.Columns.Add("Method", typeof(String));
                mSplTbl.Columns.Add("SampleType", typeof(String));
                mSplTbl.Columns.Add("Filename", typeof(String));
                mSplTbl.Columns.Add("Base", typeof(String));
                mSplTbl.Columns.Add("GradeMode", typeof(String));
                mSplTbl.Columns.Add("GradeID", typeof(String));
                mSplTbl.Columns.Add("InstrType", typeof(String));
                mSplTbl.Columns.Add("UserName", typeof(String));
                mSplTbl.Columns.Add("UserLevel", typeof(String));
                mSplTbl.Columns.Add("InstrNumber", typeof(String));
                mSplTbl.Columns.Add("Output", typeof(String));
                DataColumn dataColumn = new DataColumn("HasPicture", typeof(bool));
                dataColumn.DefaultValue = false; // always initialize col, to false, unless it has picture
                mSplTbl.Columns.Add(dataColumn);
                
                if (!mSplTbl.Columns.Contains("SamplesID"))
                {
                    dataColumn = new DataColumn("SamplesID", typeof(int));
                    dataColumn.AutoIncrement = true;
                    dataColumn.AutoIncrementStep = mKeySeedIncValue;
                    dataColumn.AutoIncrementSeed = mKeySeedIncValue;
                    mSplTbl.Columns.Add(dataColumn);
                    // ProcessResults uses this ordinal to read the pending sample row's SamplesID.
                    mSplIDOrd = dataColumn.Ordinal;
                }
            }
            else // table existed and so verify the column keys are there
            {
                // If an existing table has no SamplesID column, mSplIDOrd keeps its earlier value
                // (-1 on a new instance), and ProcessResults then indexes the row with it.
                DataColumn dataColumn = mSplTbl.Columns["SamplesID"];
                if (dataColumn != null)
                {
                    // A reused table gets the same -1 seed and step as a new one.
                    dataColumn.AutoIncrement = true;
                    dataColumn.AutoIncrementStep = mKeySeedIncValue;
                    dataColumn.AutoIncrementSeed = mKeySeedIncValue;

                    mSplIDOrd = dataColumn.Ordinal;
                }

                if (!mSplTbl.Columns.Contains("HasPicture"))
                {
                    dataColumn = new DataColumn("HasPicture", typeof(bool));
                    dataColumn.DefaultValue = false; // always initialize col, to false, unless it has picture
                    mSplTbl.Columns.Add(dataColumn);
                }
            }

            mSampleData = new MakeDataTbl(mSplTbl, true);
        }

        private void BuildElemTbl(DataSet dataSet)
        {
            mElemTbl = dataSet.Tables["Elements"];
            if (mElemTbl == null)
            {
                mElemTbl = new DataTable("Elements");
                dataSet.Tables.Add(mElemTbl);
                mElemTbl.Columns.Add("Element", typeof(String));
                mElemTbl.Columns.Add("Q", typeof(String));
                mElemTbl.Columns.Add("C", typeof(String));
                mElemTbl.Columns.Add("Result", typeof(Double));
                mElemTbl.Columns.Add("Unit", typeof(String));
                mElemTbl.Columns.Add("Status", typeof(String));
                mElemTbl.Columns.Add("SamplesID", typeof(int));

                // ElementsID is the key that ProcessResultValues reads from a pending element row
                // and copies into the single rows that the element row claims.
                DataColumn dataColumn = new DataColumn("ElementsID", typeof(int));
                dataColumn.AutoIncrement = true;
                dataColumn.AutoIncrementStep = mKeySeedIncValue;
                dataColumn.AutoIncrementSeed = mKeySeedIncValue;
                mElemTbl.Columns.Add(dataColumn);
            }
            else // table exists, so verify column key
            {
                DataColumn dataColumn = mElemTbl.Columns["ElementsID"];
                if (dataColumn != null)
                {
                    dataColumn.AutoIncrement = true;
                    dataColumn.AutoIncrementStep = mKeySeedIncValue;
                    dataColumn.AutoIncrementSeed = mKeySeedIncValue;
                }
            }

            mElemData = new MakeDataTbl(mElemTbl, true);
            mElemData.AddCol("Element", "System.String", true);
            mElemData.AddCol("Q", "System.String", true);
            mElemData.AddCol("C", "System.String", true);
            mElemData.AddCol("Result", "System.Double", true);
            mElemData.AddCol("Unit", "System.String", true);
            mElemData.AddCol("IsDeleted", "System.String", true);
            mElemData.AddCol("Status", "System.String", true);
            mElemData.AddCol("CalibrationStatus", "System.String", true);
            mElemData.AddCol("AcceptanceStatus", "System.String", true);
            mElemData.AddCol("SamplesID", "System.Int32", false);
        }

        private void BuildSingleTbl(DataSet dataSet)
        {
            mSingleTbl = dataSet.Tables["Singles"];
            if (mSingleTbl == null)
            {
                mSingleTbl = new DataTable("Singles");
                dataSet.Tables.Add(mSingleTbl);
                mSingleTbl.Columns.Add("SingleNum", typeof(int));
                mSingleTbl.Columns.Add("Element", typeof(String));
                mSingleTbl.Columns.Add("Q", typeof(String));
                mSingleTbl.Columns.Add("C", typeof(String));
                mSingleTbl.Columns.Add("Result", typeof(Double));
                mSingleTbl.Columns.Add("RptResult", typeof(String));
                mSingleTbl.Columns.Add("SamplesID", typeof(int));
                mSingleTbl.Columns.Add("ElementsID", typeof(int));

                // ElementsID above starts as mElemDefaultID and is overwritten when an element row
                // of the same name claims the row. SinglesID is this table's own key.
                DataColumn dataColumn = new DataColumn("SinglesID", typeof(int));
                dataColumn.AutoIncrement = true;
                dataColumn.AutoIncrementStep = mKeySeedIncValue;
                dataColumn.AutoIncrementSeed = mKeySeedIncValue;
                mSingleTbl.Columns.Add(dataColumn);
            }
            else // table exists, so verify column key
            {
                DataColumn dataColumn = mSingleTbl.Columns["SinglesID"];
                if (dataColumn != null)
                {
                    dataColumn.AutoIncrement = true;
                    dataColumn.AutoIncrementStep = mKeySeedIncValue;
                    dataColumn.AutoIncrementSeed = mKeySeedIncValue;
                }
            }

            mSingleData = new MakeDataTbl(mSingleTbl, true);
            mSingleData.AddCol("SingleNum", "System.Int32", false);
            mSingleData.AddCol("Element", "System.String", true);
            mSingleData.AddCol("Q", "System.String", true);
            mSingleData.AddCol("C", "System.String", true);
            mSingleData.AddCol("Result", "System.Double", false);
            mSingleData.AddCol("RptResult", "System.String", true);
            mSingleData.AddCol("SamplesID", "System.Int32", false);
            mSingleData.AddCol("ElementsID", "System.Int32", false);
        }

        /// <summary>
        /// The procdure will read the node of .raw file
        /// untill it reaches an element node again
        /// if encounters an empty element then it will discard it and
        /// move on untill end of file
        /// </summary>
        /// <returns></returns>
        private string GetNextStartElem()
        {
            // Empty elements such as <X/> are passed over. An empty string means the input ended
            // without another start tag.
            while (mReader.Read())
            {
                if (mReader.IsStartElement() && !mReader.IsEmptyElement)
                    return mReader.Name;
            }
            return "";
        }
        #endregion Private Methods
        #region Protected Methods
        // assumes the reader is positioned on the Result element
        private bool ProcessResults(bool isBrowser)
        {
            // This method returns true on every path, so GetData keeps looking for further Result
            // elements.
            bool success = true;
            bool reachedEnd = false;

            // Opens the sample row first, so its SamplesID exists before any child row needs it.
            mSampleData.NewRecord();
            mElemNameHash.Clear();  // repeats of an earlier sample must not be linked to this one's element rows
            while (mReader.Read() && success && !reachedEnd)
            {
                if (mReader.IsStartElement() && !mReader.IsEmptyElement)
                {
                    object tobj;
                    ICollection coll;
                    switch (mReader.Name)
                    {
                        case "Sample":
                            ProcessSample();
                            break;
                        case "Measurements":
                            // The pending sample row's auto-increment SamplesID becomes the parent
                            // key of every element and single row built below.
                            ProcessMeasurements((int) mSampleData.NewRow[mSplIDOrd], isBrowser);
                            break;
                        case "Statistics":
                            ProcessStatistics((int) mSampleData.NewRow[mSplIDOrd], isBrowser);
                            // Single rows still in mElemNameHash after Statistics had no element
                            // row of that name, so they are removed. For example, repeats of Fe
                            // and Cr with Statistics naming only Fe leave Cr's rows to be removed.
                            // Outside the browser with subset filtering on, this step is skipped.
                            if (mElemNameHash.Count > 0 && mSingleTbl != null && (mIsBrowser || !mIsBrowser && !mElemSelect.IsApplySubsetElements))
                            {
                                coll = mElemNameHash.Keys;

                                foreach (string elemName in coll) // iterate thru the element names in the repeats - these do not have a Measurement node in the .raw
                                {
                                    tobj = mElemNameHash[elemName];
                                    if (tobj != null)
                                    {
                                        mSingleRows = tobj as ArrayList;
                                        foreach (DataRow rowx in mSingleRows) // remove the repeats for the element from the Singles DataTable
                                            mSingleTbl.Rows.Remove(rowx);
                                    }
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
                else if (mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "Result")
                {
                    reachedEnd = true;
                    break;
                }
            }

            if (success)
            {
                // The Filename is written and the sample row ended only when </Result> was
                // reached; input that ends first leaves the row unfinished.
                if (reachedEnd)
                {
                    mDBField = mSampleData.FindAddCol("Filename", "System.String", true);
                    mSampleData.AddData(mDBField, mFilename);

                    mSampleData.NewRecordEnd();
                }
            }
            return success;
        }

        private bool ProcessSample()
        {
            bool success = true;
            bool reachedEnd = false;

            // Reads the Sample element's attributes into the sample row. The reader stays on the
            // last attribute, and the next Read goes on to the next node.
            while (mReader.MoveToNextAttribute() && success && !reachedEnd)
            {
                switch (mReader.Name)
                {
                    case "Name":
                        mDBField = mSampleData.FindAddCol("Name", "System.String", true);
                        mSampleData.AddData(mDBField, mReader.Value);
                        break;
                    case "Instrument":
                        mDBField = mSampleData.FindAddCol("InstrNumber", "System.String", true);
                        mSampleData.AddData(mDBField, mReader.Value);
                        break;
                    case "Type":
                        mDBField = mSampleData.FindAddCol("SampleType", "System.String", true);
                        mSampleData.AddData(mDBField, mReader.Value);
                        break;
                    case "User":
                        // Example: User="op|Admin" gives UserName op and UserLevel Admin. A value
                        // with no bar gives only UserName, and parts after the second are ignored.
                        string[] userInfo = mReader.Value.Split('|');
                        if (userInfo.Length >= 1)
                        {
                            mDBField = mSampleData.FindAddCol("UserName", "System.String", true);
                            mSampleData.AddData(mDBField, userInfo[0]);
                        }
                        if (userInfo.Length >= 2)
                        {
                            mDBField = mSampleData.FindAddCol("UserLevel", "System.String", true);
                            mSampleData.AddData(mDBField, userInfo[1]);
                        }
                        break;
                    default:
                        break;
                }
            }
            return success;
        }

        private bool ProcessMeasurements(int smplID, bool isBrowser)
        {
            int cnt = 0;
            bool success = true;

            if (mReader.HasAttributes)
            {
                // Only the first attribute is checked, so Count must come first. Any other first
                // attribute, or Count 0, adds no rows.
                mReader.MoveToNextAttribute();
                if (mReader.Name == "Count")
                {
                    // A non-numeric Count throws here, and GetData reports it with the reader
                    // position.
                    cnt = Convert.ToInt32(mReader.Value);
                    // More than one Measurement means repeats, which go to the Singles table;
                    // exactly one goes straight to Elements.
                    if (cnt > 1)
                    {
                        for (int i = 0; i < cnt; i++ )
                        {
                            // One Read is expected to land on the next Measurement, because
                            // GetData turns whitespace nodes off. Anything else ends the loop
                            // early.
                            mReader.Read();
                            if (mReader.IsStartElement() && mReader.Name == "Measurement")
                            {
                                success = ProcessMeasurement(smplID, mSingleData, isBrowser);
                                if (!mIsBrowser && mElemOrder.IsApplyElemOrder)
                                {
                                    // With element order on, each measurement's held rows are
                                    // added in display order before the next measurement is read.
                                    AddDisplayElementRows(mSingleDataRows, mSingleTbl);
                                }
                            }
                            else
                                break;
                        }
                    }
                    else if (cnt == 1)
                    {
                        mReader.Read();
                        if (mReader.IsStartElement() && mReader.Name == "Measurement")
                        {
                            // A lone measurement goes to Elements, so its sample-level attributes
                            // and SampleIDs are read as well.
                            success = ProcessMeasurement(smplID, mElemData, isBrowser);
                            if (!mIsBrowser && mElemOrder.IsApplyElemOrder)
                                AddDisplayElementRows(mElemDataRows, mElemTbl);
                        }
                    }
                }
            }

           
            // Skips whatever is left up to </Measurements>, so a short Count or extra nodes do not
            // shift the caller's position.
            while (mReader.Read())
            {
                if (mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "Measurements")
                    break;
            }
            return success;
        }

        private bool ProcessStatistics(int smplID, bool isBrowser)
        {
            bool success = true;

            while (mReader.Read())
            {
                // Each Statistics Measurement becomes element rows, which also claim the singles
                // of their element name in ProcessResultValues.
                if (mReader.IsStartElement() && mReader.Name == "Measurement")
                {
                    success = ProcessMeasurement(smplID, mElemData, isBrowser);
                    if (!mIsBrowser && mElemOrder.IsApplyElemOrder)
                        AddDisplayElementRows(mElemDataRows, mElemTbl);
                }

                // The end check follows the Measurement check, so the loop stops at </Statistics>
                // whether or not any Measurement came.
                if (mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "Statistics")
                    break;
            }

            return success;
        }

        private bool ProcessMeasurement(int smplID, MakeDataTbl makeDataTbl, bool isBrowser)
        {
            bool success = true;
            bool done = false;

            // Attributes are copied to the sample row only for element measurements; those of
            // repeat measurements are ignored.
            if (makeDataTbl == mElemData)
            {
                while (mReader.MoveToNextAttribute() && success && !done)
                {
                    switch (mReader.Name)
                    {
                        case "ID":
                            // Example: ID="3" sets mSingleNum to 3, while ID="x" or an empty ID
                            // sets it to 1.
                            if (!Int32.TryParse(mReader.Value, out mSingleNum))
                                mSingleNum = 1;
                            break;
                        case "Status":
                            mDBField = mSampleData.FindAddCol("Status", "System.String", true);
                            mSampleData.AddData(mDBField, mReader.Value);
                            break;
                        case "Method":
                            mDBField = mSampleData.FindAddCol("Method", "System.String", true);
                            mSampleData.AddData(mDBField, mReader.Value);
                            break;
                        case "Base":
                            mDBField = mSampleData.FindAddCol("Base", "System.String", true);
                            mSampleData.AddData(mDBField, mReader.Value);
                            break;
                        case "Grade":
                            mDBField = mSampleData.FindAddCol("GradeID", "System.String", true);
                            mSampleData.AddData(mDBField, mReader.Value);
                            break;
                        case "Type":
                            mDBField = mSampleData.FindAddCol("Type", "System.String", true);
                            mSampleData.AddData(mDBField, mReader.Value);
                            break;
                        case "Time":
                            mDBField = mSampleData.FindAddCol("DateTime", "System.DateTime", true); // needed to prime the DateTime
                            mSampleData.AddData(mDBField, mReader.Value);
                            break;
                        default:
                            mDBField = mSampleData.FindAddCol(mReader.Name, "System.String", true); // assume string values only
                            mSampleData.AddData(mDBField, mReader.Value);
                            break;
                    }
                }
            }

            // Child ResultValues fill rows of the target table; SampleIDs are read only for
            // element measurements.
            while (mReader.Read() && success)
            {
                if (mReader.IsStartElement() && mReader.Name == "ResultValues")
                {
                    success = ProcessResultValues(smplID, makeDataTbl, isBrowser);
                }
                else if (mReader.IsStartElement() && mReader.Name == "SampleIDs" && makeDataTbl == mElemData)
                {
                    success = ProcessSampleIDs();
                }
                else if (mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "Measurement")
                {
                    break;
                }
            }

            return success;
        }

        private bool ProcessResultValues(int smplID, MakeDataTbl makeDataTbl, bool isBrowser)
        {
            bool success = true;
            bool reachedEnd = false;
            object tobj;
            int iEnd;

            // Opens a row in the target table. Its key exists from here on, which the claiming
            // step below relies on.
            makeDataTbl.NewRecord();
            while (mReader.MoveToNextAttribute() && success && !reachedEnd)
            {
                switch (mReader.Name)
                {
                    case "IDName":
                        mDBField = makeDataTbl.FindAddCol("Element", "System.String", true);
                        makeDataTbl.AddData(mDBField, mReader.Value);

                        mCurrentElemName = mReader.Value;
                        // In browser mode every element name seen is handed to mElemSelect.
                        if (mIsBrowser)
                            mElemSelect.AddElement(mCurrentElemName);

                        if (mElemNameHash != null)
                        {
                            if (makeDataTbl == mSingleData) // could be a single
                            {
                                tobj = mElemNameHash[mReader.Value]; // see if this is not the first repeat
                                if (tobj == null)
                                {
                                    mSingleRows = new ArrayList();  // new element name and new repeat set - create a new ArrayList
                                    mSingleRows.Add(makeDataTbl.NewRow);
                                    mElemNameHash.Add(mReader.Value, mSingleRows);
                                }
                                else
                                {
                                    mSingleRows = tobj as ArrayList; // this is not the first repeat of this element and so add the row index for the subsequent repeats
                                    mSingleRows.Add(makeDataTbl.NewRow);
                                }
                            }
                            else if (mElemNameHash.Count > 0)
                            {
                                // An element row claims all pending singles of its name. For
                                // example, three Fe repeats get this row's ElementsID, say -5, and
                                // SingleNum 1, 2 and 3. Fe then leaves the hash, so ProcessResults
                                // does not remove those rows.
                                tobj = mElemNameHash[mReader.Value];
                                if (tobj != null)
                                {
                                    iEnd = 1; // used for the loop end at least 1 repeat
                                    int iElemID = (int)makeDataTbl.NewRow["ElementsID"];
                                    mSingleRows = tobj as ArrayList;
                                    foreach (DataRow row in mSingleRows)
                                    {
                                        row["ElementsID"] = iElemID;
                                        row["SingleNum"] = iEnd++;
                                    }
                                    mElemNameHash.Remove(mReader.Value);
                                }
                            }
                        }
                        break;

                    default:
                        break;
                }
            }// while reader has a attributes on this node and successful and not reached end

            if (success)
            {
                // Each ResultValue child adds its value columns to the open row until
                // </ResultValues>.
                while (mReader.Read())
                {
                    if (mReader.IsStartElement() && mReader.Name == "ResultValue")
                    {
                        success = ProcessResultValue(makeDataTbl);
                    }
                    else if (mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "ResultValues")
                    {
                        break;
                    }
                }
                
                // Single rows get provisional SingleNum and ElementsID values, which the element
                // row of the same name later replaces.
                if (makeDataTbl == mSingleData)
                {
                    mDBField = mSingleData.FindAddCol("SingleNum", "System.Int32", false); // this is after jump to the end of the SingleNum attribute and so need the value from the variable
                    mSingleData.AddData(mDBField, (double)mSingleNum);
                    mDBField = mSingleData.FindAddCol("ElementsID", "System.Int32", false);
                    mSingleData.AddData(mDBField, (double)mElemDefaultID);
                }
                
                mDBField = makeDataTbl.FindAddCol("SamplesID", "System.Int32", false);
                makeDataTbl.AddData(mDBField, (double)smplID);

                // Decides what happens to the open row. Browser mode ends it now, and element
                // order holds it by element name for AddDisplayElementRows. Subset mode ends it
                // only for listed elements and drops the rest; otherwise it is ended now.
                if (!mIsBrowser)
                {
                    if (mElemOrder.IsApplyElemOrder) // keep element hashed rows in dictionary until measurements are complete, then add the rows in order of display
                    {
                        // Hashtable.Add throws on a duplicate key, so in element order mode a
                        // measurement naming the same element twice fails here.
                        if (makeDataTbl == mSingleData)
                            mSingleDataRows.Add(mCurrentElemName, mSingleData.GetRow);
                        else
                            mElemDataRows.Add(mCurrentElemName, mElemData.GetRow);
                    }
                    else if (mElemSelect.IsApplySubsetElements)
                    {
                        if (mDisplayOrderElements.Contains(mCurrentElemName))
                            makeDataTbl.NewRecordEnd();
                    }
                    else
                        makeDataTbl.NewRecordEnd();
                }
                else
                    makeDataTbl.NewRecordEnd();
            }
            return success;
        }

        private bool ProcessResultValue(MakeDataTbl makeDataTbl)
        {
            string valFind = "";
            bool success = true;
            bool reachedEnd = false;

            while (mReader.MoveToNextAttribute() && success && !reachedEnd)
            {
                switch (mReader.Name)
                {
                    case "Unit":
                        mDBField = makeDataTbl.FindAddCol("Unit", "System.String", true);
                        makeDataTbl.AddData(mDBField, mReader.Value);
                        break;

                    // Type decides which column gets the text value. Conc and Mean-Conc map to
                    // Result, StdDev-Conc to StdDev and RStdDev-Conc to RSD. Any other type keeps
                    // its name with dashes turned into underscores, so A-B becomes A_B.
                    case "Type":
                        if (mReader.Value == "Conc" || mReader.Value == "Mean-Conc")
                            valFind = "Result";
                        else if (mReader.Value == "StdDev-Conc")
                            valFind = "StdDev";
                        else if (mReader.Value == "RStdDev-Conc")
                            valFind = "RSD";
                        else
                            valFind = mReader.Value.Replace("-", "_");
                        break;

                    case "Status":
                        mDBField = makeDataTbl.FindAddCol("Status", "System.String", true);
                        makeDataTbl.AddData(mDBField, mReader.Value);

                        // A range status also sets C: UnderRange gives <, OverRange gives >, and
                        // any other status does not touch C.
                        if (mReader.Value == "UnderRange")
                        {
                            mDBField = makeDataTbl.FindAddCol("C", "System.String", true);
                            makeDataTbl.AddData(mDBField, "<");
                        }
                        else if (mReader.Value == "OverRange")
                        {
                            mDBField = makeDataTbl.FindAddCol("C", "System.String", true);
                            makeDataTbl.AddData(mDBField, ">");
                        }
                        break;

                    default:
                        break;
                }
            }

            while (mReader.Read() && success)
            {

                if (mReader.NodeType == XmlNodeType.Text && mReader.HasValue)
                {
                    double dVal;
                    // Text that does not parse as a double is dropped, and the column keeps any
                    // earlier value. Files write a decimal point whatever the culture.
                    if (Double.TryParse(mReader.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dVal))
                    {
                        // With AllowThousands, text 1,234.5 is stored as 1234.5 in the column
                        // chosen by Type.
                        mDBField = makeDataTbl.FindAddCol(valFind, "System.Double", true);
                        makeDataTbl.AddData(mDBField, dVal);
                    }
                }
                else if (mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "ResultValue")
                {
                    break;
                }
            }

            return success;
        }

        private bool ProcessSampleIDs()
        {
            bool success = true;

            // Each SampleID child may add one user-entered field to the sample row.
            while (mReader.Read())
            {
                if (mReader.IsStartElement() && mReader.Name == "SampleID")
                {
                    success = ProcessSampleID();
                }
                else if (mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "SampleIDs")
                {
                    break;
                }
            }

            return success;
        }

        private bool ProcessSampleID()
        {
            bool success = true;
            bool done = false;
            string name = null;
            string val = null;

            // Attribute order matters: Type=UserInput stores the value only if Name and Value came
            // before it. Example: Name=" Lot " Value="A1" Type="UserInput" puts A1 in a Samples
            // column named Lot, while a Type read first stores nothing.
            while (mReader.MoveToNextAttribute() && success && !done)
            {
                switch (mReader.Name)
                {
                    case "Name":
                        name = mReader.Value.Trim();
                        break;

                    case "Value":
                        val = mReader.Value;
                        break;

                    case "Type":
                        if (mReader.Value == "UserInput")
                        {
                            if (name != null && val != null)
                            {
                                mDBField = mSampleData.FindAddCol(name, "System.String", true);
                                mSampleData.AddData(mDBField, val);
                                done = true;
                            }
                        }
                        break;

                    default:
                        break;
                }
            }

            return success;
        }

        /// <summary>
        /// This version of XMl requires version 3.0 or higher
        /// </summary>
        /// <param name="isBrowser"></param>
        /// <returns></returns>
        protected virtual bool ProcessV03SampleResults(bool isBrowser)
        {
            // Returning false ends GetData's read loop, so nothing after a SampleResults element
            // is read unless a derived class overrides this.
            return false;
	    }

        #endregion Protected Methods
        #region Public Methods

        /// <summary>
        /// Adds all samples in the file named by Connection to dataSet, building the tables when
        /// they are missing. Any error is rethrown as a DataTierException with the file and the
        /// reader's line, name and value.
        /// </summary>
        public void GetData(DataSet dataSet)
        {
            // Browser mode is carried only by mIsBrowser; this flag passes false to every callee.
            bool isBrowserData = false;

            try 
            {                            
                // The tables are ready before reading starts, since the first Result needs the
                // sample key ordinal and all three row builders.
                BuildSamplesTbl(dataSet, true);
                BuildElemTbl(dataSet);
                BuildSingleTbl(dataSet);

                mReader = new XmlTextReader(Connection);
                // With no resolver, external DTDs and entities that the file references are not
                // fetched.
                mReader.XmlResolver = null;
                // Whitespace nodes are not reported, which lets ProcessMeasurements step from one
                // Measurement to the next with a single Read.
                mReader.WhitespaceHandling = System.Xml.WhitespaceHandling.None;
                bool readFile = true;

                // skip over the prologue and get to the result section
                while (mReader.Read() && readFile)
                {
                    if (mReader.IsStartElement() && !mReader.IsEmptyElement)
                    {
                        // Only Result and SampleResults start tags are acted on; anything else
                        // before or between them is passed over.
                        switch (mReader.Name)
                        {
                            case "Result":
                                readFile = ProcessResults(isBrowserData);
                                break;

                            case "SampleResults":
                                readFile = ProcessV03SampleResults(isBrowserData);
                                break;

                            default:
                                break;
                        }
                    }
                }
            }
            catch(DataTierEndOfFile de) 
            {
                // With no reader yet, the message names only the file. Otherwise it adds the
                // reader's line number, node name and value. Every catch below wraps the error the
                // same way, including an existing DataTierException.
                if (mReader == null)
                    throw new DataTierException("File parsing error. File - " + Connection, "Possible Cause: Attempt to parse incorrect file or file format has been modified "
                        , de);
                else
                    throw new DataTierException(string.Format("File parsing error. File - {3} Line - '{0}' Name - '{1}' Value - '{2}' ",
                        mReader.LineNumber, mReader.Name, mReader.Value, Connection), "Possible Cause: Attempt to parse incorrect file or file format has been modified "
                        , de);
            }
            catch(DataTierEndOfLine dl) 
            {
                if (mReader == null)
                    throw new DataTierException("File parsing error. File - " + Connection, "Possible Cause: Attempt to parse incorrect file or file format has been modified "
                        , dl);
                else
                    throw new DataTierException(string.Format("File parsing error. File - {3} Line - '{0}' Name - '{1}' Value - '{2}' ",
                        mReader.LineNumber, mReader.Name, mReader.Value, Connection), "Possible Cause: Attempt to parse incorrect file or file format has been modified "
                        , dl);
            }            
            catch(DataTierException x) 
            {
                if (mReader == null)
                    throw new DataTierException("File parsing error. File - " + Connection, "Possible Cause: Attempt to parse incorrect file or file format has been modified "
                        , x);
                else
                    throw new DataTierException(string.Format("File parsing error. File - {3} Line - '{0}' Name - '{1}' Value - '{2}' ",
                        mReader.LineNumber, mReader.Name, mReader.Value, Connection), "Possible Cause: Attempt to parse incorrect file or file format has been modified "
                        , x);
            }
            catch (Exception x)
            {
                if (mReader == null)
                    throw new DataTierException("File parsing error. File - " + Connection, "Possible Cause: Attempt to parse incorrect file or file format has been modified ", x);
                else
                    throw new DataTierException(string.Format("File parsing error. File - {3} Line - '{0}' Name - '{1}' Value - '{2}' ", mReader.LineNumber, mReader.Name,
                        mReader.Value, Connection), "Possible Cause: Attempt to parse incorrect file or file format has been modified ", x);
            }
            finally 
            {
                // The reader is closed on every path, then the base class's Close is called.
                if (mReader != null)
                    mReader.Close();

                Close();
            }
        }

        /// <summary>
        /// Adds held rows to tbl in mDisplayOrderElements order and stops once all are placed. For
        /// example, held Cr and Fe with order Fe, Ni, Cr, Mo add Fe, then Cr, and never reach Mo. A
        /// held row whose element is not listed is never added.
        /// </summary>
        public void AddDisplayElementRows(Hashtable dataRowsHash, DataTable tbl)
        {
            object tobj;
            
            int cnt = dataRowsHash.Count;
            int cntAct = 0;


            foreach(string elem in mDisplayOrderElements)
            {// for all the include order elems order the rows based on inclded elements and specified order
                tobj = dataRowsHash[elem];
                if (tobj != null)
                {
                    tbl.Rows.Add((DataRow)tobj);
                    cntAct++;
                    if (cntAct == cnt)
                        break;
                }
            }// for all the include order elems order the rows based on inclded elements and specified order
            dataRowsHash.Clear(); // held rows are placed once; the next measurement holds its own
        }
        #endregion public methods
    }// public - SampleXMLFile
}
