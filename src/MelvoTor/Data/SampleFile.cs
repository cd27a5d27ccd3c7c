/*
 * Reads tab-separated instrument result files into DataSet tables: one row per sample in
 * "Samples", one row per element result in "Elements" and, when singles are kept as repeats, one
 * row per single in "Singles". GetBrowserData scans a whole file, records each line's first token
 * and builds only sample rows stamped with their line count. GetSessionData then revisits chosen
 * line counts, re-reading a header only when it changes. Header parsing (HandleHeader with
 * HeaderElements or HeaderElementsBrowser) sets token positions, element names and block width in
 * fields that the data handlers read, so a header must be parsed before any data line under it.
 * Both passes count only non-empty lines in mFileParams.LineCnt, so the line IDs stored by the
 * first pass match the counts reached in the second.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text;
using Sherpa.BSTierInterface;
using Sherpa.DataTierInterface;
using Sherpa.SherpaBSTier;
using Topos.TPDataTier;
using Topos.Utility;

namespace MelvoTor.Data
{
	/// <summary>
	/// Summary description for SampleFile.
	/// </summary>
	/// 
	public class SampleFile : FileTxt, IGetData
	{
		/// <summary>
		/// Target tables; they are reused when the DataSet already holds them, so several files
		/// append into the same tables.
		/// </summary>
		private DataTable mSplTbl;
		private DataTable mElemTbl;
		private DataTable mSingleTbl;
		/// <summary>
		/// Row writers for the three tables. Each handler fills values in the same order the
		/// columns were registered with AddCol, and calls SkipCol for a missing value to keep later
		/// values in their columns.
		/// </summary>
		private LocalTPDataTier.MakeDataTbl mSampleData;
		private LocalTPDataTier.MakeDataTbl mElemData;
		private LocalTPDataTier.MakeDataTbl mSingleData;
		/// <summary>
		/// Maps a header token to the sample column it fills. Tokens not listed here, apart from
		/// Date and Time, become string columns under their own name.
		/// </summary>
		private Hashtable mSampleNames;
		private FileParams mFileParams;
		private ElementSelect mElemSelect;
		private ElementOrder mElemOrder;
		//DB-260
		private ArrayList mDisplayOrderElements;
		
		/// <summary>
		/// Running total of element blocks read from non-single data lines. Single rows add their
		/// element index to it to produce the ElemID they point at.
		/// </summary>
		private int mElemID = 0;
		/// <summary>
		/// SplID of the sample row committed last, written into each element row that follows it.
		/// </summary>
		private int mSampleID = 1;
		/// <summary>
		/// Column ordinals of the SplID and ElemID columns; they stay -1 until the matching Build
		/// method has run, and the data handlers check this before committing sample rows.
		/// </summary>
		private int mSplIDOrd = -1;
		private int mElemIDOrd = -1;
		/// <summary>
		/// Element rows held back per data line, keyed by element name, while an element order is
		/// applied; AddDisplayElementRows adds them to the table afterwards.
		/// </summary>
		private Hashtable mElemDataRows;
		private Hashtable mSingleDataRows;

		/// <summary>
		/// LineCnt at the start of a session read, subtracted in the "header not found" message.
		/// </summary>
		private int mStartingLineCnt;
		/// <summary>
		/// Element names in header order. HandleHeader clears it and only HeaderElements fills it,
		/// so it stays empty on the browser path.
		/// </summary>
		private ArrayList mElemName;

		/// <summary>
		/// Count of non-empty header tokens up to and including "Output"; data tokens at positions
		/// up to this count are sample fields and later ones are element blocks.
		/// </summary>
		private int mSmplTokenCnt;
		/// <summary>
		/// Width in tokens of one element block, counted on the first block only and assumed for
		/// every block.
		/// </summary>
		private int mElemTokenCnt;
		/// <summary>
		/// Positions, as reported by CurrentToken, of the Date, Time and Type header tokens.
		/// </summary>
		private int mDateTokenCnt;
		private int mTimeTokenCnt;
		private int mTypeTokenCnt;
		/// <summary>
		/// Number of consecutive Single lines since the last non-single line; reset to 0 there and
		/// after every header read.
		/// </summary>
		private int mSingleNum;

		public SampleFile(string connection): base(connection)
		{
			// Builds the header-token map; the constructor does not open or read the file.
			mElemName = new ArrayList();
			mSampleNames = new Hashtable();
			mSampleNames.Add("Type",new MakeTblParams("Type","System.String",true));
			mSampleNames.Add("InstrType",new MakeTblParams("InstrType","System.String",true));
			mSampleNames.Add("InstrNumber",new MakeTblParams("InstrNumber","System.String",true));
			mSampleNames.Add("UserName",new MakeTblParams("UserName","System.String",true));
			mSampleNames.Add("UserLevel",new MakeTblParams("UserLevel","System.String",true));
			mSampleNames.Add("Method",new MakeTblParams("Method","System.String",true));
			mSampleNames.Add("Base",new MakeTblParams("Base","System.String",true));
			mSampleNames.Add("GradeMode",new MakeTblParams("GradeMode","System.String",true));
			mSampleNames.Add("Name",new MakeTblParams("Name","System.String",true));
			// The header spells this token "Grade ID", while the column is named GradeID.
			mSampleNames.Add("Grade ID",new MakeTblParams("GradeID","System.String",true));
			// Used to determine when the samples de-limiter is reached and
			// the columns used to break out elemental datas are added
			mSampleNames.Add("Output",new MakeTblParams("Output","System.String",true));
		}

		/// <summary>
		/// Only replaces Connection, which is the file path used by Open, by Path.GetFileName for
		/// the Filename column and in error messages.
		/// </summary>
		public string SetFilename
		{
			set { Connection = value; }
		}

		/// <summary>
		/// Sets Sample Data Column Tables
		/// </summary>
		/// <param name="dataSet">Contains the data tables</param>
		private void BuildSamplesTbl(DataSet dataSet, bool isBrowser)
		{
			// A Samples table already in the DataSet is reused unchanged. It must then already
			// contain a SplID column, whose ordinal is read in the else branch.
			mSplTbl = dataSet.Tables["Samples"];
			if(mSplTbl == null)
			{
				mSplTbl = new DataTable("Samples");
				dataSet.Tables.Add(mSplTbl);
				// This column list is the table's full schema. Which of these columns a line
				// fills, and in what order, is decided by the header tokens in HandleHeader.
				mSplTbl.Columns.Add("Name",System.Type.GetType("System.String"));
				mSplTbl.Columns.Add("Type",System.Type.GetType("System.String"));
				mSplTbl.Columns.Add("DateTime",System.Type.GetType("System.DateTime"));
				mSplTbl.Columns.Add("Method",System.Type.GetType("System.String"));
				mSplTbl.Columns.Add("Filename",System.Type.GetType("System.String"));
				mSplTbl.Columns.Add("Base",System.Type.GetType("System.String"));
				mSplTbl.Columns.Add("GradeMode",System.Type.GetType("System.String"));
				mSplTbl.Columns.Add("GradeID",System.Type.GetType("System.String"));
				mSplTbl.Columns.Add("InstrType",System.Type.GetType("System.String"));
				mSplTbl.Columns.Add("UserName",System.Type.GetType("System.String"));
				mSplTbl.Columns.Add("UserLevel",System.Type.GetType("System.String"));
				mSplTbl.Columns.Add("InstrNumber",System.Type.GetType("System.String"));
				mSplTbl.Columns.Add("Output",System.Type.GetType("System.String"));
				if(isBrowser)
				{
					// LinePos exists only on browser tables and receives the line count of each
					// sample line.
					mSplTbl.Columns.Add("LinePos", typeof(int));
				}
				if(!mSplTbl.Columns.Contains("SplID"))
				{
					// SplID starts at 1 and goes up by 1 per added row. The handlers read it back
					// from the last row after each commit to link element rows to their sample.
					DataColumn _splIDCol = new DataColumn("SplID", typeof(int));
					_splIDCol.AutoIncrement = true;
					_splIDCol.AutoIncrementStep = 1;
					_splIDCol.AutoIncrementSeed = 1;
					mSplTbl.Columns.Add(_splIDCol);
					mSplIDOrd = _splIDCol.Ordinal;
				}
			}
			else
			{
				mSplIDOrd = mSplTbl.Columns["SplID"].Ordinal;
			}
			// Created with no columns; HandleHeader replaces this writer with one whose columns
			// follow the header.
			mSampleData = new LocalTPDataTier.MakeDataTbl(mSplTbl);
		}

		/// <summary>
		/// Sets Element Data Column Tables
		/// </summary>
		/// <param name="dataSet">Contains the data tables</param>
		private void BuildElemTbl(DataSet dataSet)
		{
			// Like BuildSamplesTbl, this reuses an existing Elements table, which must then have
			// an ElemID column.
			mElemTbl = dataSet.Tables["Elements"];
			if(mElemTbl == null)
			{
				mElemTbl = new DataTable("Elements");
				dataSet.Tables.Add(mElemTbl);
				mElemTbl.Columns.Add("Element",System.Type.GetType("System.String"));
				mElemTbl.Columns.Add("Result",System.Type.GetType("System.Double"));
				mElemTbl.Columns.Add("Q",System.Type.GetType("System.String"));
				mElemTbl.Columns.Add("C",System.Type.GetType("System.String"));
				mElemTbl.Columns.Add("SplID",System.Type.GetType("System.Int32"));
				DataColumn _elemIDCol = new DataColumn("ElemID", System.Type.GetType("System.Int32"));
				_elemIDCol.AutoIncrement = true;
				_elemIDCol.AutoIncrementStep = 1;
				_elemIDCol.AutoIncrementSeed = 1;
				mElemTbl.Columns.Add(_elemIDCol);
				mElemIDOrd = _elemIDCol.Ordinal;
			}
			else
			{
				mElemIDOrd = mElemTbl.Columns["ElemID"].Ordinal;
			}
			mElemData = new LocalTPDataTier.MakeDataTbl(mElemTbl);
			// The order Element, Q, C, Result, SplID matches the order the handlers add an element
			// name, its Q and C tokens, its numeric value and mSampleID. HeaderElements appends
			// any extra block columns after these.
			mElemData.AddCol("Element","System.String",true);
			mElemData.AddCol("Q","System.String",true);
			mElemData.AddCol("C","System.String",true);
			mElemData.AddCol("Result","System.Double",false);
			mElemData.AddCol("SplID","System.Int32",false);
		}
		
		/// <summary>
		/// Sets Single Elemental Data Column Tables
		/// </summary>
		/// <param name="dataSet">Contains the data tables</param>
		private void BuildSingleTbl(DataSet dataSet)
		{
			// An existing Singles table is reused as is; unlike the other builders, nothing here
			// depends on a column ordinal.
			mSingleTbl = dataSet.Tables["Singles"];
			if(mSingleTbl == null)
			{
				mSingleTbl = new DataTable("Singles");
				dataSet.Tables.Add(mSingleTbl);
				mSingleTbl.Columns.Add("Element",System.Type.GetType("System.String"));
				mSingleTbl.Columns.Add("Result",System.Type.GetType("System.Double"));
				mSingleTbl.Columns.Add("Q",System.Type.GetType("System.String"));
				mSingleTbl.Columns.Add("C",System.Type.GetType("System.String"));
				mSingleTbl.Columns.Add("SingleNum",System.Type.GetType("System.Int32"));
				mSingleTbl.Columns.Add("ElemID",System.Type.GetType("System.Int32"));
				DataColumn _singleIDCol = new DataColumn("SingleID", System.Type.GetType("System.Int32"));
				_singleIDCol.AutoIncrement = true;
				_singleIDCol.AutoIncrementStep = 1;
				_singleIDCol.AutoIncrementSeed = 1;
				mSingleTbl.Columns.Add(_singleIDCol);
			}
			mSingleData = new LocalTPDataTier.MakeDataTbl(mSingleTbl);
			// Column order matches what HandleDataRepeats adds for a single: name, Q, C, value,
			// mSingleNum, then the computed ElemID.
			mSingleData.AddCol("Element","System.String",true);
			mSingleData.AddCol("Q","System.String",true);
			mSingleData.AddCol("C","System.String",true);
			mSingleData.AddCol("Result","System.Double",false);
			mSingleData.AddCol("SingleNum","System.Int32",false);
			mSingleData.AddCol("ElemID","System.Int32",false);
		}

		/// <summary>
		/// Determine Element tokens and selects only those elements
		/// that represent elemental data
		/// </summary>
		/// <param name="cleanToken"></param>
		private void HeaderElementsBrowser(out string cleanToken)
		{
			// Same walk over one element block as HeaderElements, but it only registers the
			// element name with mElemSelect and adds no columns. mElemName is always empty here,
			// so the first branch is the one taken on the browser path.
			string val;
			if(mElemName.Count==0)
			{
				base.SkipToken(1);
				val = GetToken();
				cleanToken = val.Trim();
				mElemSelect.AddElement(cleanToken);
				val=GetToken();
				if(val!=null&&val!="")
				{
					cleanToken = val.Trim();
				}
				else
				{
					cleanToken="";
				}

				// Consumes the block's remaining tokens so the caller resumes at the next "Q"
				// token. The loop stops at end of line.
				while(cleanToken!="Q"&&!IsEndOfFile)
				{
					if(!IsEndOfLine)
					{
						val=GetToken();
						if(val!=null&&val!="")
						{
							cleanToken = val.Trim();
						}
						else
						{
							cleanToken="";
						}
					}
					else
						break;
				}
			}
			else
			{
				base.SkipToken(1);
				val = GetToken();
				if(val!=null&&val!="")
				{
					cleanToken = val.Trim();
				}
				else
				{
					cleanToken="";
				}
				mElemSelect.AddElement(cleanToken);
				val=GetToken();
				if(val!=null&&val!="")
				{
					cleanToken = val.Trim();
				}
				else
				{
					cleanToken="";
				}

				while(cleanToken!="Q"&&!IsEndOfFile&&!IsEndOfLine)
				{
					val=GetToken();
					if(val!=null&&val!="")
					{
						cleanToken = val.Trim();
					}
					else
					{
						cleanToken="";
					}
				}
			}
		}

		/// <summary>
		/// Determine Element tokens and selects only those elements
		/// that represent elemental data
		/// </summary>
		/// <param name="cleanToken"></param>
		private void HeaderElements(out string cleanToken)
		{
			// Reads one element block of the header line. The token already held by the caller
			// opens the block, the next one is skipped, and the one after is the element name.
			// Tokens up to the next "Q" become extra columns. Example: after "Output", the tokens
			// "Q C Fe Unit Q ..." give element Fe, an extra column Unit and mElemTokenCnt 4, and
			// cleanToken returns holding "Q".
			string val;
			if(mElemName.Count==0)
			{
				// Width counting starts at the held token (1), then the skipped token (2) and the
				// element name (3). Each extra column adds one more.
				mElemTokenCnt = 0;
				mElemTokenCnt++;

				this.SkipToken(1);

				mElemTokenCnt++;
				val = GetToken();
				cleanToken = val.Trim();
				mElemName.Add(cleanToken);
				mElemSelect.AddElement(cleanToken);
				mElemTokenCnt++;
				val=GetToken();
				if(val!=null&&val!="")
				{
					cleanToken = val.Trim();
				}
				else
				{
					cleanToken="";
				}

				while(cleanToken!="Q"&&!IsEndOfFile&&!IsEndOfLine)
				{
					// An empty header token ends the block without counting it, so the data block
					// width is shorter by the empty tail.
					if (cleanToken != "")
					{
						mElemData.AddCol(cleanToken,"System.String",true);
						// Extra block columns are mirrored on the Singles writer only when that
						// table is built.
						if(mFileParams.SingleType == SampleBrowserParam.SingleTypeEnum.SingleAsRepeat)
						{
							mSingleData.AddCol(cleanToken,"System.String",true);
						}
					}
					else
						break;
					mElemTokenCnt++;
					val=GetToken();
					if(val!=null&&val!="")
					{
						cleanToken = val.Trim();
					}
					else
					{
						cleanToken="";
					}
				}
			}
			else
			{
				// Later blocks only add their name. Their width and extra columns are taken from
				// the first block, so tokens up to the next "Q" are consumed without counting.
				this.SkipToken(1);

				val = GetToken();
				cleanToken = val.Trim();
				mElemName.Add(cleanToken);

				val=GetToken();
				if(val!=null&&val!="")
				{
					cleanToken = val.Trim();
				}
				else
				{
					cleanToken="";
				}

				while(cleanToken!="Q"&&!IsEndOfFile&&!IsEndOfLine)
				{
					val=GetToken();
					if(val!=null&&val!="")
					{
						cleanToken = val.Trim();
					}
					else
					{
						cleanToken="";
					}
				}
			}
		}

		/// <summary>
		/// Process header columns - Sets Sample data columns
		/// </summary>
		/// <param name="cleanToken">Header token</param>
		/// <param name="isBrowser">true-header read for the file browser, false-header read for session data</param>
		private void HandleHeader(string cleanToken, bool isBrowser)
		{
			// Parses a header line that starts with "Type". Tokens up to "Output" define the
			// sample columns and token positions. Every later token belongs to element blocks,
			// which are handed to the element readers until the line ends. The loop stops at end
			// of line or at an empty token.
			string val;
			object _obj;
			MakeTblParams _params;
			bool firstLine = true;
			mSmplTokenCnt = 0;

			// A fresh writer drops the columns registered by an earlier header, so each header
			// defines the column order of the data lines that follow it.
			mSampleData = new LocalTPDataTier.MakeDataTbl(mSplTbl);
			mElemName.Clear();

			while(!IsEndOfFile && !IsEndOfLine)
			{
				if(cleanToken != null && cleanToken != "")
				{
					if(firstLine)
					{
						// Counts only non-empty tokens, so the count equals the position of
						// "Output" only when no empty header token comes before it.
						mSmplTokenCnt++;
						_obj = mSampleNames[cleanToken];

						if(_obj != null)
						{
							_params = (MakeTblParams)_obj;
							mSampleData.AddCol(_params.mFieldName,_params.mFieldType,_params.mAllowNull);
						}
						else if(cleanToken == "Date")
							mDateTokenCnt = CurrentToken;
						else if(cleanToken == "Time")
						{
							mTimeTokenCnt = CurrentToken;
							mSampleData.AddCol("DateTime","System.DateTime",true);
						}
						else
							mSampleData.AddCol(cleanToken,"System.String",true);

						// Type is also a mapped column, so it gets a column above and its position
						// is recorded here. Header lines begin with "Type", so this is the first
						// position.
						if(cleanToken == "Type")
							mTypeTokenCnt = CurrentToken;
						else if(cleanToken == "Output")
						{
							// Filename is registered right after Output because the data handlers
							// add the file name immediately after the Output value.
							mSampleData.AddCol("Filename","System.String",true);
							firstLine = false;
						}
				
						val=GetToken();
						if(val!=null&&val!="")
						{
							cleanToken = val.Trim();
						}
						else
						{
							cleanToken=null;
						}
					}
					else
					{
						// From here on, each call reads one element block and returns holding the
						// token that opens the next block.
						if(isBrowser==true)
							this.HeaderElementsBrowser(out cleanToken);
						else
							this.HeaderElements(out cleanToken);
					}
				}
				else
					break;
			}
			if(isBrowser==true)
			{
				// Browser rows end with the line count, added after Filename in
				// HandleDataAsSamples.
				mSampleData.AddCol("LinePos","System.Int32",false);
			}
		}

		/// <summary>
		/// Process Repeated and Average Data Sets - Sets Sample and Element data columns
		/// </summary>
		/// <param name="cleanToken">Data token</param>
		private void HandleDataRepeats(string cleanToken)
		{
			// Parses one data line in the SingleAsRepeat mode. A line whose Type value is "Single"
			// writes only Singles rows. Any other Type starts, fills and commits a Samples row and
			// writes Elements rows that point at it.
			string val;
			string date="";
			bool isSingle = false;
			int eCount = 0;

			while(!IsEndOfFile && !IsEndOfLine)
			{
				if(cleanToken == null || cleanToken == "")
					mSampleData.SkipCol();
				else if(CurrentToken<=mSmplTokenCnt)
				{
					// Type is the first field, so isSingle is settled before any other sample
					// field of the line is handled.
					if(CurrentToken == mTypeTokenCnt)
					{
						isSingle = false;
						if(cleanToken == "Single")
						{
							isSingle = true;
							// Successive single lines are numbered 1, 2, 3...; a non-single line
							// resets the count.
							mSingleNum++;
						}
						else
						{
							isSingle = false;
							mSingleNum = 0;
							mSampleData.NewRecord();
						}
					}
					if(!isSingle)
					{
						if(CurrentToken == mDateTokenCnt)
						{
							try
							{
								date = cleanToken;
								// The parse only validates the date under the current culture; the
								// stored value is the text joined with the Time token below.
								DateTime.Parse(cleanToken);
							}
							catch(SystemException error)
							{
								throw new DataTierException("Error reading Date/Time. \nPossible Cause: Country Region " +
									"setting is not correct for the Date format.",error);
							}
						}
						else if(CurrentToken == mTimeTokenCnt)
						{
							// Produces "dateText timeText" for the DateTime column.
							mSampleData.AddData(date + " " + cleanToken);
						}
						else
						{
							mSampleData.AddData(cleanToken);
						}
					}
				}

				// At the last sample token the sample row is complete, so it is committed before
				// any element values are read.
				if(CurrentToken == mSmplTokenCnt)
				{
					// Without both ordinals no SplID can be linked, so the rest of the line is
					// abandoned.
					if(mSplIDOrd == -1 || mElemIDOrd == -1)
						break;
					eCount = 0;
					if(isSingle)
					{
						if(mElemOrder.IsApplyElemOrder)
							mSingleDataRows = new Hashtable();
					}
					else
					{
						if(mElemOrder.IsApplyElemOrder)
							mElemDataRows = new Hashtable();
						mSampleData.AddData(Path.GetFileName(Connection));
						mSampleData.NewRecordEnd();
						// Reads back the auto-incremented SplID of the row just added, to stamp on
						// this line's element rows.
						mSampleID = (int)mSplTbl.Rows[mSplTbl.Rows.Count-1][mSplIDOrd];
					}
				}
				if(CurrentToken>mSmplTokenCnt)
				{
					// Element blocks are matched to mElemName by their order on the line. Blocks
					// beyond the header's element count are ignored.
					if(eCount<mElemName.Count)
					{
						int rowCnt = 0;
						string elem;
						if(!isSingle)
						{
							// The current token is the block's Q value. The next two GetToken
							// calls read C and the numeric result, and a non-numeric result is
							// left empty.
							mElemData.NewRecord();
							elem = (string)mElemName[eCount++];
							mElemData.AddData(elem);

							//Process Q Column
							if(cleanToken != null && cleanToken != "")
								mElemData.AddData(cleanToken);
							else
								mElemData.SkipCol();
							rowCnt++;
							
							//Process C Column
							val = GetToken();
							if(val!=null&&val!="")
								mElemData.AddData(val.Trim());
							else
								mElemData.SkipCol();
							rowCnt++;
							
							//Process Value Column
							val = GetToken();
							if(val != null && val != "")
							{
								if(Utils.IsNumeric(val))
									mElemData.AddData(val);
								else
									mElemData.SkipCol();
							}
							else
								mElemData.SkipCol();
							rowCnt++;

							//Sets the Sample ID Column
							mElemData.AddData(mSampleID);

							//Skip Remaining Element columns, based upon number of header tokens vs number of sample tokens
							if(rowCnt != mElemTokenCnt)
							{
								val = GetToken();
								while(rowCnt < mElemTokenCnt && !IsEndOfFile && !IsEndOfLine)
								{
									rowCnt++;
									if(val != null)
										mElemData.AddData(val.Trim());
									else
										mElemData.SkipCol();
									if(rowCnt < mElemTokenCnt)
										val=GetToken();
								}
							}
							if(mElemOrder.IsApplyElemOrder)
							{
								// Rows are held by element name for later ordering. Hashtable.Add
								// throws if the same element name appears twice on one line.
								mElemDataRows.Add(elem,mElemData.GetRow);
							}
							else if(mElemSelect.IsApplySubsetElements)
							{
								// Without ordering, a selected subset keeps only listed elements,
								// and rows of other elements are never committed.
								if (mDisplayOrderElements.Contains(elem)== true)
								{
									mElemData.NewRecordEnd();
								}
							}
							else
							{
								mElemData.NewRecordEnd();
							}
						}
						else
						{
							mSingleData.NewRecord();
							elem = (string)mElemName[eCount++];
							mSingleData.AddData(elem);

							//Process Q Column
							if(cleanToken != null)
								mSingleData.AddData(cleanToken);
							else
								mSingleData.SkipCol();
							rowCnt++;
							
							//Process C Column
							val = GetToken();
							if(val!=null&&val!="")
								mSingleData.AddData(val.Trim());
							else
								mSingleData.SkipCol();
							rowCnt++;
							
							//Process Value Column
							val = GetToken();
							if(val != null && val != "")
							{
								if(Utils.IsNumeric(val))
									mSingleData.AddData(val);
								else
									mSingleData.SkipCol();
							}
							else
								mSingleData.SkipCol();
							rowCnt++;

							//Sets the Single Number and Element ID Columns
							mSingleData.AddData(mSingleNum);
							// eCount has already been incremented, so element k of a single gets
							// ElemID mElemID + k. Example: after one earlier non-single line with
							// three elements, mElemID is 3 and the second element of a single gets
							// ElemID 5. This is the ID that element would get on the next
							// non-single line if all its rows were added in order.
							mSingleData.AddData(mElemID + eCount);

							//Skip Remaining Element columns, based upon number of header tokens vs number of sample tokens
							if(rowCnt != mElemTokenCnt)
							{
								val = GetToken();
								while(rowCnt < mElemTokenCnt && !IsEndOfFile && !IsEndOfLine)
								{
									rowCnt++;
									if(val != null && val != "")
										mSingleData.AddData(val.Trim());
									else
										mSingleData.SkipCol();
									if(rowCnt < mElemTokenCnt)
										val=GetToken();
								}
							}
							if(mElemOrder.IsApplyElemOrder)
							{
								mSingleDataRows.Add(elem,mSingleData.GetRow);
							}
							else if(mElemSelect.IsApplySubsetElements)
							{
								if (mDisplayOrderElements.Contains(elem)== true)
								{
									mSingleData.NewRecordEnd();
								}
							}
							else
							{
								mSingleData.NewRecordEnd();
							}
						}
					}
				}
				val=GetToken();
				if(val!=null&&val!="")
				{
					cleanToken = val.Trim();
				}
				else
				{
					cleanToken=null;
				}
			}
			// Only non-single lines advance the ElemID base, so singles read before a sample line
			// point at that line's elements.
			if(!isSingle)
				mElemID += eCount;
			if(mElemOrder.IsApplyElemOrder)
			{
				if(isSingle)
				{
					this.AddDisplayElementRows(mSingleDataRows, mSingleTbl);
				}
				else
				{
					this.AddDisplayElementRows(mElemDataRows, mElemTbl);
				}
			}
		}

		/// <summary>
		/// Process Sample Data Sets - Sets Sample and Element data columns
		/// </summary>
		/// <param name="cleanToken">Data token</param>
		/// <param name="isBrowser">true-sets only sample columns, false-sets sample and element columns</param>
		private void HandleDataAsSamples(string cleanToken, bool isBrowser)
		{
			// Parses one data line as one sample. The browser path stops after the sample fields
			// and records the line count. The session path commits the sample and then writes an
			// Elements row for each block matched to a header element name.
			string val;
			string date = "";
			int eCount = 0;

			// The row is opened before the loop, so every sample token of the line, including the
			// first, goes into it.
			mSampleData.NewRecord();

			while(!IsEndOfFile && !IsEndOfLine)
			{
				if(CurrentToken<=mSmplTokenCnt)
				{
					if(cleanToken == null || cleanToken == "")
						mSampleData.SkipCol();
					else if(CurrentToken == mDateTokenCnt)
					{
						try
						{
							date = cleanToken;
							DateTime.Parse(cleanToken);
						}
						catch(SystemException error)
						{
							throw new DataTierException("Error reading Date/Time. \nPossible Cause: Country Region " +
								"setting is not correct for the Date format.",error);
						}
					}
					else if(CurrentToken == mTimeTokenCnt)
					{
						mSampleData.AddData(date + " " + cleanToken);
					}
					else
					{
						mSampleData.AddData(cleanToken);
					}
				}
				
				if(CurrentToken == mSmplTokenCnt)
				{
					mSampleData.AddData(Path.GetFileName(Connection));
					if(isBrowser == true)
					{
						// LinePos gets the running count of non-empty lines, which later serves as
						// the sample's ID in GetSessionData.
						mSampleData.AddData(mFileParams.LineCnt);
						mSampleData.NewRecordEnd();
						mSampleID = (int)mSplTbl.Rows[mSplTbl.Rows.Count-1][mSplIDOrd];
						// Browser reads stop here, so element tokens are never parsed on that
						// path.
						break;
					}
					else if(mSplIDOrd != -1 && mElemIDOrd != -1)
					{
						eCount = 0;
						mSampleData.NewRecordEnd();
						mSampleID = (int)mSplTbl.Rows[mSplTbl.Rows.Count-1][mSplIDOrd];
						// A new hash per sample keeps element rows of different lines apart.
						if(mElemOrder.IsApplyElemOrder)
							mElemDataRows = new Hashtable();
					}
				}
				if(CurrentToken>mSmplTokenCnt)
				{
					if(eCount<mElemName.Count)
					{
						int rowCnt = 0;
						string elem;
						mElemData.NewRecord();
						elem = (string)mElemName[eCount++];
						mElemData.AddData(elem);

						//Process Q Column
						if(cleanToken != null)
							mElemData.AddData(cleanToken);
						else
							mElemData.SkipCol();
						rowCnt++;
							
						//Process C Column
						val = GetToken();
						if(val!=null)
							mElemData.AddData(val.Trim());
						else
							mElemData.SkipCol();
						rowCnt++;
							
						//Process Value Column
						val = GetToken();
						if(val != null && val != "")
						{
							if(Utils.IsNumeric(val))
								mElemData.AddData(val);
							else
								mElemData.SkipCol();
						}
						else
							mElemData.SkipCol();
						rowCnt++;

						//Sets the Sample ID Column
						mElemData.AddData(mSampleID);

						//Skip Remaining Element columns, based upon number of header tokens vs number of sample tokens
						if(rowCnt != mElemTokenCnt)
						{
							val = GetToken();
							while(rowCnt < mElemTokenCnt && !IsEndOfFile && !IsEndOfLine)
							{
								rowCnt++;
								if(val != null)
									mElemData.AddData(val.Trim());
								else
									mElemData.SkipCol();
								if(rowCnt < mElemTokenCnt)
									val=GetToken();
							}
						}
						if(mElemOrder.IsApplyElemOrder)
						{
							mElemDataRows.Add(elem,mElemData.GetRow);
						}
						else if(mElemSelect.IsApplySubsetElements)
						{
							if (mDisplayOrderElements.Contains(elem)== true)
							{
								mElemData.NewRecordEnd();
							}
						}
						else
						{
							mElemData.NewRecordEnd();
						}
					}
				}
				val=GetToken();
				if(val!=null&&val!="")
				{
					cleanToken = val.Trim();
				}
				else
				{
					cleanToken=null;
				}
			}
			// Held rows are added only once the whole line has been read, in display order.
			if(isBrowser == false && mElemOrder.IsApplyElemOrder)
			{
				this.AddDisplayElementRows(mElemDataRows, mElemTbl);
			}
		}

		//DB-260
		public void AddDisplayElementRows(Hashtable dataRowsHash, DataTable tbl)
		{
			// Adds the held rows to tbl in mDisplayOrderElements order. Names missing from the
			// hash are passed over, and the scan stops once every held row is added. Rows of
			// elements not in the display list are never added.
			int elemCnt = dataRowsHash.Count;
			int counter = 0;
			object o;
			foreach (string elem in mDisplayOrderElements)
			{
				o = dataRowsHash[elem];
				if(o != null)
				{
					tbl.Rows.Add((DataRow) o);
					counter++;
					if(counter == elemCnt)
						break;
				}
			}
		}

		/// <summary>
		/// The current file format has three main sections: Sample data,
		/// Element data, and Single data.  This function parses the current
		/// file format and finds only the Sample data, along with sample
		/// element data.  Used for file browser.
		/// </summary>
		/// <param name="dataSet">The element and sample data will be stored in this dataSet object</param>
		/// <param name="setupParam">Object containing file parsing parameters</param>
		/// <see cref="Sherpa.DataTierInterface.SampleBrowserParam"/>
		public void GetBrowserData(DataSet dataSet, ISetupParams setupParam)
		{
			string _line;
			string val;
			StringBuilder error;
			bool isBrowser = true;
			// setupParam must be a FileParams, since its members are used right away.
			this.mFileParams = setupParam as FileParams;
			this.mElemSelect = mFileParams.GetElemSelect;
			this.mElemOrder = mFileParams.GetElemOrder;
			try
			{
				// Open must run before the first GetLine. The finally block closes the file on
				// every exit.
				this.Open();
				this.BuildSamplesTbl(dataSet, isBrowser);

				while(!IsEndOfFile)
				{
					_line = GetLine();

					if(_line != null && _line != "")
					{
						// LineCnt is not reset here, so counts keep growing across files read with
						// the same parameters, and each file's end count is saved below.
						mFileParams.LineCnt += 1;

						// Tokens are split on tab only.
						Tokenize("[\t]");

						val = GetToken();
						if(val != null && val != "")
						{
							// Lines with five tokens or fewer are counted but neither recorded in
							// the type list nor parsed.
							if(TokenCnt > 5)
							{
								string ss =val.Trim();
								mFileParams.GetTypeList.Add(ss);
								switch(ss)
								{
									case "Type":
										HandleHeader(ss, isBrowser);
										break;
									default:
										HandleDataAsSamples(ss, isBrowser);
										break;
								}
							}
						}
					}
				}
				// The saved end count lets GetSessionData tell whether a requested line lies
				// beyond this file.
				mFileParams.EOFLineCntAdd(Connection,mFileParams.LineCnt);
			}
			catch(DataTierEndOfFile error1)
			{
				// Every failure is rethrown as DataTierException. It names the file and, when a
				// tokenized line is still in progress, the line number and token position.
				if(Tokens != null && Tokens.Length > 0 && !IsEndOfFile && !IsEndOfLine)
				{
					error = new StringBuilder(
						" File parsing error: File - {0} \n Line - '{1}' and Token Count - '{2}', Token - '{3}' ");
					error.Replace("{0}",Connection);
					error.Replace("{1}",LineNum.ToString());
					error.Replace("{2}",CurrentToken.ToString());
					error.Replace("{3}",GetToken(CurrentToken - 1));
				}
				else
				{
					error =	new StringBuilder(
						" File parsing error: File - {0}");
					error.Replace("{0}",Connection);
				}
				throw new DataTierException(error.ToString(),
					"Possible Cause: File doesn't exist, Attempt to parse incorrect file or file format has been modified ",
					error1);
			}
			catch(DataTierEndOfLine error2)
			{
				if(Tokens != null && Tokens.Length > 0 && !IsEndOfFile && !IsEndOfLine)
				{
					error = new StringBuilder(
						" File parsing error: File - {0} \n Line - '{1}' and Token Count - '{2}', Token - '{3}' ");
					error.Replace("{0}",Connection);
					error.Replace("{1}",LineNum.ToString());
					error.Replace("{2}",CurrentToken.ToString());
					error.Replace("{3}",GetToken(CurrentToken - 1));
				}
				else
				{
					error =	new StringBuilder(
						" File parsing error: File - {0}");
					error.Replace("{0}",Connection);
				}
				throw new DataTierException(error.ToString(),
					"Possible Cause: File doesn't exist, Attempt to parse incorrect file or file format has been modified ",
					error2);
			}
			catch(DataTierException error1)
			{
				if(Tokens != null && Tokens.Length > 0 && !IsEndOfFile && !IsEndOfLine)
				{
					error = new StringBuilder(
						" File parsing error: File - {0} \n Line - '{1}' and Token Count - '{2}', Token - '{3}' ");
					error.Replace("{0}",Connection);
					error.Replace("{1}",LineNum.ToString());
					error.Replace("{2}",CurrentToken.ToString());
					error.Replace("{3}",GetToken(CurrentToken - 1));
				}
				else
				{
					error =	new StringBuilder(
						" File parsing error: File - {0}");
					error.Replace("{0}",Connection);
				}
				throw new DataTierException(error.ToString(),
					"Possible Cause: File doesn't exist, Attempt to parse incorrect file or file format has been modified ",
					error1);
			}
			catch(Exception error1)
			{
				if(Tokens != null && Tokens.Length > 0 && !IsEndOfFile && !IsEndOfLine)
				{
					error = new StringBuilder(
						" File parsing error: File - {0} \n Line - '{1}' and Token Count - '{2}', Token - '{3}' ");
					error.Replace("{0}",Connection);
					error.Replace("{1}",LineNum.ToString());
					error.Replace("{2}",CurrentToken.ToString());
					error.Replace("{3}",GetToken(CurrentToken - 1));
				}
				else
				{
					error =	new StringBuilder(
						" File parsing error: File - {0}");
					error.Replace("{0}",Connection);
				}
				throw new DataTierException(error.ToString(),
					"Possible Cause: File doesn't exist, Attempt to parse incorrect file or file format has been modified ",
					error1);
			}
			finally
			{
				this.Close();
			}
		}

		/// <summary>
		/// The current file format has three main sections: Sample data,
		/// Element data, and Single data.  This function parses the current
		/// file format and finds the Sample data along with and only the
		/// element and single data that was requested with the object
		/// parameter.  Used for Session and File Conversion tool.
		/// </summary>
		/// <param name="dataSet">The element and sample data will be stored in this dataSet object</param>
		/// <param name="setupParam">Object containing file parsing parameters</param>
		/// <see cref="Sherpa.DataTierInterface.SampleBrowserParam"/>
		public void GetSessionData(DataSet dataSet, ISetupParams setupParam)
		{
			this.mFileParams = setupParam as FileParams;
			this.mElemSelect = mFileParams.GetElemSelect;
			this.mElemOrder = mFileParams.GetElemOrder;
			// Element order takes priority over subset selection. The chosen name list drives both
			// ordered insertion and subset filtering in the data handlers.
			if (mElemOrder.IsApplyElemOrder)
			{
				mDisplayOrderElements = mElemOrder.GetElemOrderToApply(mElemSelect);
			}
			else if (mElemSelect.IsApplySubsetElements)
			{
				mDisplayOrderElements = mElemSelect.GetSelectedElements();
			}
			bool isBrowser = false;
			string _line;
			// Reading resumes at the saved index, and the finally block stores the reached index
			// back, so a later call can continue from where this one stopped.
			int sampleIdx = mFileParams.SampleIdx;
			int prevHeaderID = -1;
			int headerID = -1;
			int nextSmplID;
			int firstSingleID = -1;
			try
			{
				this.Open();
				mStartingLineCnt = mFileParams.LineCnt;
				this.BuildSamplesTbl(dataSet, isBrowser);
				this.BuildElemTbl(dataSet);
				if(mFileParams.SingleType == SampleBrowserParam.SingleTypeEnum.SingleAsRepeat)
				{
					this.BuildSingleTbl(dataSet);
				}
				int eOFLineCnt = mFileParams.GetEOFLineCnt(Connection);
				// The first line is read before the loop. Each pass works on the line in hand and
				// reads the next only at the end of the pass.
				_line = GetLine();

				while(!this.IsEndOfFile && sampleIdx < mFileParams.SampleIDs.Count)
				{
					if(_line != null && _line != "")
					{
						mFileParams.LineCnt += 1;
						// Requested IDs are line counts from the browser pass. The finders below
						// only read forward, so the IDs are expected in ascending order.
						nextSmplID = (int)mFileParams.SampleIDs[sampleIdx];

						// An ID past this file's recorded end count belongs further on, so the
						// count is set to this file's end and the read stops with sampleIdx
						// unchanged.
						if (nextSmplID > eOFLineCnt && eOFLineCnt != -1)
						{
							mFileParams.LineCnt = eOFLineCnt;
							break;
						}

						if (mFileParams.SingleType == SampleBrowserParam.SingleTypeEnum.SingleAsRepeat)
						{
							firstSingleID = mFileParams.FindFirstSingle("Single",nextSmplID);
							if(firstSingleID == -1)
							{
								sampleIdx++;
								// No single precedes this sample, so it is skipped. The count is
								// undone so the same line is counted once again for the next ID.
								mFileParams.LineCnt -= 1;   // the same line is looked at again for the next ID
								continue;
							}
						}

						headerID = mFileParams.FindType("Type",nextSmplID);
						if(headerID == -1)
						{
							throw new DataTierException(string.Format(
							"File parsing error: File - '{0}' \n The header could not be found " +
							"for sample at line - '{1}'",Connection,nextSmplID - mStartingLineCnt));
						}

						// Header state stays in the fields, so a header line is re-parsed only
						// when a sample falls under a different one.
						if(prevHeaderID != headerID)
						{
							prevHeaderID = headerID;
							FindHeader(headerID);
						}
						
						if(!IsEndOfFile)
						{
							if(mFileParams.SingleType == SampleBrowserParam.SingleTypeEnum.SingleAsSample)
							{
								FindSingleAsSampleLine(nextSmplID);
							}
							else
							{
								FindSingleAsRepeatLines(nextSmplID, firstSingleID);
							}

							sampleIdx++;

							if(!IsEndOfFile)
								_line = GetLine();
						}
					}
					else
						_line = GetLine();
				}
			}
			catch(DataTierEndOfFile error1)
			{
				StringBuilder error;
				if(Tokens != null && Tokens.Length > 0 && !IsEndOfFile && !IsEndOfLine)
				{
					error = new StringBuilder(
						" File parsing error: File - {0} \n Line - '{1}' and Token Count - '{2}', Token - '{3}' ");
					error.Replace("{0}",Connection);
					error.Replace("{1}",LineNum.ToString());
					error.Replace("{2}",CurrentToken.ToString());
					error.Replace("{3}",GetToken(CurrentToken - 1));
				}
				else
				{
					error =	new StringBuilder(
						" File parsing error: File - {0}");
					error.Replace("{0}",Connection);
				}
				throw new DataTierException(error.ToString(),
					"Possible Cause: File doesn't exist, Attempt to parse incorrect file or file format has been modified ",
					error1);
			}
			catch(DataTierEndOfLine error1)
			{
				StringBuilder error;
				if(Tokens != null && Tokens.Length > 0 && !IsEndOfFile && !IsEndOfLine)
				{
					error = new StringBuilder(
						" File parsing error: File - {0} \n Line - '{1}' and Token Count - '{2}', Token - '{3}' ");
					error.Replace("{0}",Connection);
					error.Replace("{1}",LineNum.ToString());
					error.Replace("{2}",CurrentToken.ToString());
					error.Replace("{3}",GetToken(CurrentToken - 1));
				}
				else
				{
					error =	new StringBuilder(
						" File parsing error: File - {0}");
					error.Replace("{0}",Connection);
				}
				throw new DataTierException(error.ToString(),
					"Possible Cause: File doesn't exist, Attempt to parse incorrect file or file format has been modified ",
					error1);
			}
			catch(DataTierException error1)
			{
				StringBuilder error;
				// Unlike the other handlers, this one adds line and token details whenever tokens
				// exist, even at end of line or file.
				if(Tokens != null && Tokens.Length > 0)
				{
					error = new StringBuilder(
						" File parsing error: File - {0} \n Line - '{1}' and Token Count - '{2}', Token - '{3}' ");
					error.Replace("{0}",Connection);
					error.Replace("{1}",LineNum.ToString());
					error.Replace("{2}",CurrentToken.ToString());
					error.Replace("{3}",GetToken(CurrentToken - 1));
				}
				else
				{
					error =	new StringBuilder(
						" File parsing error: File - {0}");
					error.Replace("{0}",Connection);
				}
				throw new DataTierException(error.ToString(),
					"Possible Cause: File doesn't exist, Attempt to parse incorrect file or file format has been modified ",
					error1);
			}
			catch(Exception error1)
			{
				StringBuilder error;
				if(Tokens != null && Tokens.Length > 0 && !IsEndOfFile && !IsEndOfLine)
				{
					error = new StringBuilder(
						" File parsing error: File - {0} \n Line - '{1}' and Token Count - '{2}', Token - '{3}' ");
					error.Replace("{0}",Connection);
					error.Replace("{1}",LineNum.ToString());
					error.Replace("{2}",CurrentToken.ToString());
					error.Replace("{3}",GetToken(CurrentToken - 1));
				}
				else
				{
					error =	new StringBuilder(
						" File parsing error: File - {0}");
					error.Replace("{0}",Connection);
				}
				throw new DataTierException(error.ToString(),
					"Possible Cause: File doesn't exist, Attempt to parse incorrect file or file format has been modified ",
					error1);
			}
			finally
			{
				// Saved even on failure, so the index reflects the samples handled before the
				// error.
				mFileParams.SampleIdx = sampleIdx;
				this.Close();
			}
		}

		/// <summary>
		/// Given a position of the first string token of the header, function
		/// reads the remaining tokens within the header and sets the
		/// sample and element data columns.  
		/// </summary>
		/// <param name="headerID">Header line number, since file format doesn't contain unique headerID</param>
		public void FindHeader(int headerID)
		{
			// Reads forward, counting non-empty lines, until the count equals headerID, then
			// parses that line with HandleHeader. The line in hand is checked first. The line at
			// headerID must start with "Type" and have more than five tokens. A shorter line lets
			// the count pass headerID, and the next check throws.
			bool isBrowser = false;
			string _line;
			string val;
			string type = "Type";

			while(!IsEndOfFile)
			{
				if(mFileParams.LineCnt > headerID)
				{
					throw new DataTierException(string.Format(
						"File parsing error: File - '{0}' \n The header could not be found at line - '{1}'",
						Connection,LineNum));
				}
				else if(mFileParams.LineCnt == headerID)
				{
					Tokenize("[\t]");

					val = GetToken();
					if(val != null && val != "")
					{
						if(TokenCnt > 5)
						{
							string ss =val.Trim();
							if(ss == type)
							{
								HandleHeader(ss, isBrowser);
								// Single numbering restarts under each header.
								mSingleNum = 0;
								break;
							}
							else
							{
								throw new DataTierException(string.Format(
									"File parsing error: File - '{0}' \n The header was not found at line - '{1}'",
									Connection,LineNum));
							}
						}
					}
				}

				_line = GetLine();

				if(_line != null && _line != "")
				{
					mFileParams.LineCnt += 1;
				}
			}
		}

		/// <summary>
		/// Given the next sample position, function reads the sample data line.
		/// </summary>
		/// <param name="nextSmplID">Next sample line number</param>
		public void FindSingleAsSampleLine(int nextSmplID)
		{
			// Reads forward to the line whose count equals nextSmplID and parses it as one sample.
			// The line in hand is checked before any new line is read. If that line has five
			// tokens or fewer, the count moves past nextSmplID, no later line matches and the scan
			// reaches end of file.
			bool isBrowser = false;
			string _line;
			string val;

			while(!IsEndOfFile)
			{
				if(mFileParams.LineCnt == nextSmplID)
				{
					Tokenize("[\t]");

					val = GetToken();
					if(val != null && val != "")
					{
						if(TokenCnt > 5)
						{
							string ss =val.Trim();
							if(ss != "Type")
							{
								HandleDataAsSamples(ss, isBrowser);
								break;
							}
							else
							{
								throw new DataTierException(string.Format(
									"File parsing error: File - '{0}' \n found a header at line - '{1}' when a Average or Single" +
									" sample type was expected",
									Connection,LineNum));
							}
						}
					}
				}

				_line = GetLine();

				if(_line != null && _line != "")
				{
					mFileParams.LineCnt += 1;
				}
			}
		}

		/// <summary>
		/// Given the next sample position, function reads the single data lines.
		/// </summary>
		/// <param name="nextSmplID">Next sample line number</param>
		/// <param name="firstSingleID">First single line number</param>
		public void FindSingleAsRepeatLines(int nextSmplID, int firstSingleID)
		{
			string _line;
			string val;

			while(!IsEndOfFile)
			{
				if(mFileParams.LineCnt >= firstSingleID && mFileParams.LineCnt <= nextSmplID)
				{
					Tokenize("[\t]");

					val = GetToken();
					if(val != null && val != "")
					{
						if(TokenCnt > 5)
						{
							string ss =val.Trim();
							if(ss != "Type")
							{
								HandleDataRepeats(ss);
							}
							else
							{
								throw new DataTierException(string.Format(
									"File parsing error: File - '{0}' \n found a header at line - '{1}' when a Average or Single" +
									" sample type was expected",
									Connection,LineNum));
							}
							// Stops only after the sample line itself has been handled. Earlier
							// lines in the range fall through to read the next line.
							if(mFileParams.LineCnt == nextSmplID)
							{
								break;
							}
						}
					}
				}
				_line = GetLine();

				if(_line != null && _line != "")
				{
					mFileParams.LineCnt += 1;
				}
			}
		}

		/// <summary>
		/// Holds the column name, type name and nullability that a header token maps to, passed to
		/// MakeDataTbl.AddCol by HandleHeader.
		/// </summary>
		public struct MakeTblParams
		{
			public MakeTblParams(string fieldName, string fieldType, bool allowNull)
			{
				mFieldName = fieldName;
				mFieldType = fieldType;
				mAllowNull = allowNull;
			}
			public string mFieldName;
			public string mFieldType;
			public bool mAllowNull;
		}
	}
}
