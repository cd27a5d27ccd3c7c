using System;
using System.Data;
using System.Collections;
using System.IO;
using System.Xml;
using System.Globalization;


namespace PeldaRel.Data
{
	/// <summary>
	/// Handles xml files that are based on the xml version 2.x scheme.
	/// </summary>
	public class SampleXMLV03File : SampleXMLFile
	{
		private int mReplicateCount;						// number of replicates in multiple replicate measurement
		private int mCurrentReplicateCount;					// current replicate count in multiple replicate measurement

		/// <summary>
		/// Constructor to handle version 2.x xml files
		/// </summary>
		/// <param name="connection"> Connection string containing the path to the file. </param>
		public SampleXMLV03File(string connection) : base(connection) {}
		
		/// <summary>
		/// Method to read all the sample results in the xml document and create the corresponding data tables 
		/// for sample, element and single tables.
		/// </summary>
		/// <returns> Whether the operation was successful </returns>
		protected override bool ProcessV03SampleResults(bool isBrowser)
		{
			bool retVal = true;
			bool isDone = false;
			
			//read over all the attributes in the header
			while (mReader.MoveToNextAttribute() && (retVal) && (!isDone))
			{
				double xmlVersion;
				// "NaN" is skipped so the version keeps its earlier value; files write a decimal
				// point whatever the culture.
				if (mReader.Name == "XMLVersion" && mReader.Value != "NaN" && double.TryParse(mReader.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out xmlVersion))
				{
					mXMLVersion = xmlVersion;
					break;
				}
			}
			
			//read all nodes with the same depth
			while(mReader.Read() && (retVal) && (!isDone))
			{
				if(mReader.IsStartElement() && !mReader.IsEmptyElement)
				{
					switch(mReader.Name)
					{
						case "SampleResult":
							ProcessSampleResult();
							break;
						case "ExtData":
							ProcessExtData();
							break;
					}
				}
				else if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "SampleResults")
				{
					isDone = true;
					break;
				}
			}

			return retVal;
		}

		/// <summary>
		/// Method to process a sample result in the v2 XML file.
		/// </summary>
		/// <returns> Whether the operation was successful. </returns>
		private bool ProcessSampleResult()
		{
			bool retVal = true;
			bool isDone = false;

			mSampleData.NewRecord();
			
			//read over attributes of the sample result
			while (mReader.MoveToNextAttribute() && (retVal) && (!isDone))
			{
				string[] userInfo;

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
					case "CorrType":
						mDBField = mSampleData.FindAddCol("CorrType", "System.String", true);
						mSampleData.AddData(mDBField, mReader.Value);
						break;
					case "Origin":
						mDBField = mSampleData.FindAddCol("Origin", "System.String", true);
						mSampleData.AddData(mDBField, mReader.Value);
						break;
					case "OperatorName":
						// OperatorName holds "user|level"; a value with no '|' fills UserName
						// only, extra parts are ignored.
						userInfo = mReader.Value.Split('|');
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
					case "MethodName":
						mDBField = mSampleData.FindAddCol("Method", "System.String", true);
						mSampleData.AddData(mDBField, mReader.Value);
						break;
					default:
						mDBField = mSampleData.FindAddCol(mReader.Name, "System.String", true);
						mSampleData.AddData(mDBField, mReader.Value);
						break;
				}
			}
			
			// Reset for each sample so a MeasurementReplicates count left from an earlier sample
			// does not decide whether this sample's statistics are read.
			mReplicateCount = 0;

			//read all nodes with the same depth as the sample result (children of sample result)
			while(mReader.Read() && (retVal) && (!isDone))
			{
				if(mReader.IsStartElement() && !mReader.IsEmptyElement)
				{
					switch(mReader.Name)
					{
						case "SampleIDs":
							ProcessV03SampleIDs();
							break;
						case "MeasurementReplicates":
							// V03 Temperary Fix: Tip for interface to distinguish line.
							mDBField = mSampleData.FindAddCol("Type", "System.String", true);
							mSampleData.AddData(mDBField, "Single");
							ProcessMeasurementReplicates();
							break;
						case "MeasurementStatistics":
							// V03 Temperary Fix: Tip for interface to distinguish line.
							if ((mReplicateCount == 0) || (mReplicateCount > 1)) 
							{
								mDBField = mSampleData.FindAddCol("Type", "System.String", true);
								mSampleData.AddData(mDBField, "Average");
								ProcessMeasurementStatistics();
							}
							break;
					}
				}
				else if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "SampleResult")
				{
					isDone = true;
					break;
				}
			}

			// The sample record is ended only when the closing SampleResult tag was reached; a
			// truncated file leaves it unended and without a Filename.
			if(retVal)
			{
				if(isDone)
				{
					mDBField = mSampleData.FindAddCol("Filename", "System.String", true);
					mSampleData.AddData(mDBField, mFilename);

					mSampleData.NewRecordEnd();
				}
			}

			return retVal;
		}

		/// <summary>
		/// Method that handles the sample results measurement statistics branch in the xml.
        /// 
        ///   ProcessMeasurementStatistics returns mElemData as the average measurement
		/// </summary>
		/// <returns> Whether the process was successful. </returns>
		private bool ProcessMeasurementStatistics()
		{
			bool retVal = true;
			
			while(mReader.Read())
			{
				if(mReader.IsStartElement() && (mReader.Name == "Measurement"))
				{
					retVal = ProcessV03Measurement(mElemData);

					if ((!mIsBrowser) && (!mIsService) && (mElemOrder.IsApplyElemOrder))
					{
						AddDisplayElementRows(mElemDataRows, mElemTbl);
					}
				}
				else if(mReader.Name == "ExtData")
				{
					ProcessExtData();
				}
				else if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "MeasurementStatistics")
				{
					break;
				}
			}

			return retVal;
		}


		/// <summary>
		/// Method that handles the measurement replicates section in the xml file.        
		/// 
		///   ProcessMeasurementReplicates:  we actuall ignore the measurement replicates average and 
		///                                  compute averages based upon the individual measurement replicates. 
		///                                  Multiple replicates are returned as mSingleData if the replicate
		///                                  count (Count = "?") is > 1.  Single replicates are returned as 
		///                                  mElemData.
        ///  <MeasurementReplicates Count="5">
        ///    <MeasurementReplicate Node No="1">
        ///      <Element>
        ///        <Type>Mg</Type>
        ///        <Symbol>Mg</Symbol>
        ///        <IsDeleted>False</IsDeleted>
        ///        <CorrExpr>ME_Na</CorrExpr>
        ///        <CheckType>Ignored</CheckType>
        ///        <ElementName>MgK</ElementName>
        ///        <AtomicNo>12</AtomicNo>
        ///        <ResultValue Type="3.2450709%" Rel="3.2450709">3.2450709%</ResultValue>
        ///      </Element>
        ///    </MeasurementReplicate>
        ///    <MeasurementReplicate Node="2">
        ///      <Element>
        ///        <Type>Mg</Type>
        /// 
        /// 
        /// </summary>
		/// <returns> Whether the process was successful. </returns>
		private bool ProcessMeasurementReplicates()
		{
			int count = 0;
			bool retVal = true;
			
			// if the replicates have attributes, they should only be a count
			if(mReader.HasAttributes) 
			{
				//should have a "count" attribute, otherwise loop until we find end node
				mReader.MoveToNextAttribute();
				if( mReader.Name == "Count" ) 
				{
					// get count, set our private member variable - we use this to determine
					// multiple replicate or single replicate computations
					count = Convert.ToInt32(mReader.Value);
					mReplicateCount = count;
					if (count > 1)
					{
						// Read the replicates
						mCurrentReplicateCount = 1;
						// Reads one node after each replicate, so the loop stops at the first node
						// that is not a MeasurementReplicate start, such as whitespace, before the
						// count is reached.
						while (mCurrentReplicateCount <= count)
						{
							mReader.Read();
							if (mReader.IsStartElement() && (mReader.Name == "MeasurementReplicate"))
							{
								retVal = ProcessMeasurementReplicate(mSingleData);

								mCurrentReplicateCount++;
							}
							else
							{
								break;
							}
						}
						
					} 
					else if (count == 1) 
					{
						mReader.Read();
						if (mReader.IsStartElement() && (mReader.Name == "MeasurementReplicate")) 
						{
							retVal = ProcessMeasurementReplicate(mElemData);
						}
					}
				} 
			}

			// Moves past the closing MeasurementReplicates so the caller resumes after this
			// section, whatever was read or skipped above.
			while(mReader.Read())
			{
				if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "MeasurementReplicates")
					break;
			}

			return retVal;
		}


		/// <summary>
		/// <MeasurementReplicate Node="1">
		///  <Element>
		///    <Type>Mg</Type>
		///    <Symbol>Mg</Symbol>
		///    <IsDeleted>False</IsDeleted>
		///    <CorrExpr>ME_Na</CorrExpr>
		///    <CheckType>Ignored</CheckType>
		///    <ElementName>MgK</ElementName>
		///    <AtomicNo>12</AtomicNo>
		///    <ResultValue Type="3.2450709%" Rel="3.2450709">3.2450709%</ResultValue>
		/// 
		/// 
		/// </summary>
		/// <returns></returns>
		private bool ProcessMeasurementReplicate(LocalTPDataTier.MakeDataTbl makeDataTbl)
		{
			bool retVal = true;
			bool isDone = false;
			
			while (mReader.MoveToNextAttribute() && (retVal) && (!isDone))
			{
				switch (mReader.Name)
				{
					case "No":
						// A missing or non-numeric No falls back to replicate number 1.
						if (!Int32.TryParse(mReader.Value, out mSingleNum))
						{
							mSingleNum = 1;
						}
						break;
					case "IsDeleted":
						mDBField = mSampleData.FindAddCol("IsDeleted", "System.String", true);
						mSampleData.AddData(mDBField, mReader.Value);
						break;
					case "MeasureDateTime":
						string fileDateTime = mReader.Value;
						mDBField = mSampleData.FindAddCol("DateTime", "System.DateTime", true);
						// The ISO "T" separator becomes a space so the text fits the DateTime
						// column, e.g. "2010-01-02T03:04:05" becomes "2010-01-02 03:04:05".
						mSampleData.AddData(mDBField, fileDateTime.Replace("T", " "));
						break;
					default:
						mDBField = mSampleData.FindAddCol(mReader.Name, "System.String", true);
						mSampleData.AddData(mDBField, mReader.Value);
						break;
				}
			}

			//move through all the elements that are children of the element data
			while(mReader.Read())
			{
				if(mReader.IsStartElement() && mReader.Name == "Measurement")
				{
					retVal = ProcessV03Measurement(makeDataTbl);

					if ((!mIsBrowser) && (!mIsService) && (mElemOrder.IsApplyElemOrder))
					{
						// Only the list for the target table is flushed and cleared, so rows from
						// one measurement are not added twice.
						if (makeDataTbl == mElemData)
						{
							AddDisplayElementRows(mElemDataRows, mElemTbl);
						}
						else
						{
							AddDisplayElementRows(mSingleDataRows, mSingleTbl);
						}
					}

				}
				else if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "MeasurementReplicate")
					break;
			}

			return retVal;
		}

		/// <summary>
		/// Method to process the measurement node in the xml file.
		/// 
		/// ProcessV03Measurement returns mElemData
		/// </summary>
		/// <returns> Whether the process was successful. </returns>
		private bool ProcessV03Measurement(LocalTPDataTier.MakeDataTbl makeDataTbl)
		{
			bool retVal = true;
			bool isDone = false;

			//handle attributes
			while (mReader.MoveToNextAttribute() && (retVal) && (!isDone))
			{
				switch (mReader.Name)
				{
					case "CheckType":
						mDBField = mSampleData.FindAddCol("CheckType", "System.String", true);
						mSampleData.AddData(mDBField, mReader.Value);
						break;
					case "CheckStatus":
						mDBField = mSampleData.FindAddCol("Status", "System.String", true);
						mSampleData.AddData(mDBField, mReader.Value);
						break;
					case "GradeName":
						mDBField = mSampleData.FindAddCol("GradeID", "System.String", true);
						mSampleData.AddData(mDBField, mReader.Value);
						break;
					default:
						mDBField = mSampleData.FindAddCol(mReader.Name, "System.String", true);
						mSampleData.AddData(mDBField, mReader.Value);
						break;
				}
			}

			//handle child nodes
			while(mReader.Read() && (retVal) && (!isDone))
			{
				if(mReader.IsStartElement() && !mReader.IsEmptyElement)
				{
					switch(mReader.Name)
					{
						case "Lines":
							//not important because lines are the same as the element
							//and the element name is more informative.
							break;
						case "Elements":
							ProcessElements(makeDataTbl);
							break;
						case "ExtData":
							ProcessExtData();
							break;
					}
				}
				else if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "Measurement")
					break;
			}

			return retVal;
		}

		private bool ProcessElements(LocalTPDataTier.MakeDataTbl makeDataTbl)
		{
			bool retVal = true;
			bool isDone = false;
			// The sample ID is taken from the sample row still being built, so element rows link
			// to the sample opened by NewRecord in ProcessSampleResult; this casts and fails if
			// the column holds no int.
			int splID = (int)mSampleData.NewRow[mSplIDOrd];

			while(mReader.Read() && (retVal) && (!isDone))
			{
				if(mReader.IsStartElement() && !mReader.IsEmptyElement)
				{
					if(mReader.Name == "Element")
					{
						makeDataTbl.NewRecord();
						ProcessElement(makeDataTbl);
						mDBField = makeDataTbl.FindAddCol("SamplesID", "System.Int32", false);
						makeDataTbl.AddData(mDBField, splID);
							
						// Replicate rows are grouped by element name so that the averaged element
						// row seen later can back-fill their ElementsID and SingleNum.
						if (mElemNameHash != null) 
						{
							// Replicate rows are collected for each element name, one row per
							// replicate, in read order.
							if (makeDataTbl == mSingleData) 
							{
								object elementTable = mElemNameHash[mCurrentElemName];
								if (elementTable == null) 
								{
									mSingleRows = new ArrayList();
									mSingleRows.Add(makeDataTbl.NewRow);
									mElemNameHash.Add(mCurrentElemName, mSingleRows);
								} 
								else 
								{
									mSingleRows = elementTable as ArrayList;
									mSingleRows.Add(makeDataTbl.NewRow);
								}
							} 
							else if (mElemNameHash.Count > 0) 
							{
								object elementTable = mElemNameHash[mCurrentElemName];
								if (elementTable != null) 
								{
									int count = 1;
									// This cast assumes ElementsID is already filled on the new
									// row; if not, it throws.
									int elementsID = (int)makeDataTbl.NewRow["ElementsID"];

									mSingleRows = elementTable as ArrayList;

									foreach (DataRow row in mSingleRows) 
									{
										row["ElementsID"] = elementsID;
										row["SingleNum"] = count++;
									}
									mElemNameHash.Remove(mCurrentElemName);
								}
							}
						}

						if(makeDataTbl == mSingleData)
						{
							// SingleNum is first set from the running replicate counter; the
							// back-fill above can renumber these rows later.
							mDBField = makeDataTbl.FindAddCol("SingleNum", "System.Int32", true);
							makeDataTbl.AddData(mDBField, mCurrentReplicateCount);
						}

						// With element ordering on, rows are parked in the ordered lists and added
						// to display tables after each measurement instead of ending here.
						if ((!mIsBrowser) && (!mIsService) && (mElemOrder.IsApplyElemOrder))
						{
							if (makeDataTbl == mSingleData)
							{
								mSingleDataRows.Add(mCurrentElemName, mSingleData.GetRow);
							}
							else
							{
								mElemDataRows.Add(mCurrentElemName, mElemData.GetRow);
							}
						}
						else if ((!mIsBrowser) && (!mIsService) && (mElemSelect.IsApplySubsetElements))
						{
							if (mDisplayOrderElements.Contains(mCurrentElemName) == true)
							{
								makeDataTbl.NewRecordEnd();
							}
						}
						else
						{
							makeDataTbl.NewRecordEnd();
						}
					}
				}
				else if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "Elements")
					break;
			}

			return retVal;
		}


		private bool ProcessElement(LocalTPDataTier.MakeDataTbl makeDataTbl)
		{
			bool retVal = true;
			bool isDone = false;

			//handle attributes
			while (mReader.MoveToNextAttribute() && (retVal) && (!isDone))
			{
				switch (mReader.Name)
				{
					case "Type":
						break;
					case "DefaultConcentrationUnit":
						break;
					case "ElementName":
						mDBField = makeDataTbl.FindAddCol("Element", "System.String", true);
						makeDataTbl.AddData(mDBField, mReader.Value);
						mCurrentElemName = mReader.Value;

						if( (mIsBrowser) && (!mIsService) )  
						{
							mElemSelect.AddElement(mCurrentElemName);                  
						}
						break;
					default:
						mDBField = makeDataTbl.FindAddCol(mReader.Name, "System.String", true);
						makeDataTbl.AddData(mDBField, mReader.Value);
						break;
				}
			}

			//handle child nodes
			while(mReader.Read() && (retVal) && (!isDone))
			{
				if(mReader.IsStartElement() && !mReader.IsEmptyElement)
				{
					if(mReader.Name == "LineNames")
					{
						ProcessLineNames();
					}
					else if(mReader.Name == "ElementResult")
					{
						ProcessElementResult(makeDataTbl);
					}
				}
				else if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "Element")
				{
					isDone = true;
					break;
				}
			}

			return retVal;
		}


		/// <summary>
		/// Method to Process the Line Names part of the xml file
        /// 
        /// We are no longer using mElemLine, and thus are not populating the line table.
        /// The line information is subsumed in the element name;  and element result is 
        /// assigned to a specific line in the "Type" field of the element result branch
        ///
        /// The InstrumentDatabase still contain LineData and Element Line tables, and these
        /// tables are used by several utilities that have not been fully obsoleted.
		/// 
		/// </summary>
		/// <returns> Whether we were able to process the line names or not. </returns>
		private bool ProcessLineNames()
		{
			bool retVal = true;
			bool isDone = false;
			
			while(mReader.Read() && (retVal) && (!isDone))
			{
				if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "LineNames")
				{
					isDone = true;
					break;
				}
			}

			return retVal;
		}

		/// <summary>
		/// Method that handles the element result portion in the xml file.
        /// 
        /// We currently ignore the "Type" field as its legal values are not what was
        /// documented.  The element name contains line information and is used as
        /// is.  
        /// 
		///    Element Result Section Organization (XRF)
        ///
        ///  <ElementName> already stored in makeDataTBL
		///    <ElementResult>
		///      <Type>Result|Reported|StdDev|RStdDev|Statistic_?|ExInt_</Type>
		///      <Unit>%</Unit>
		///      <Status>OK</Status>
		///      <CalibrationStatus>OK</CalibrationStatus>
		///      <AcceptanceStatus>OK</AcceptanceStatus>
		///      <IsDeleted>False</IsDeleted>
		///      <ResultValue Type="3.2450709%" Rel="3.2450709">3.2450709%</ResultValue>
		///      <ResultValueLimits>
		///        <ResultValueLimit Type="CalibrationLower">0.6</ResultValueLimit>
		///        <ResultValueLimit Type="CalibrationUpper">0.000000</ResultValueLimit>
		///        <ResultValueLimit Type="PhysicalLower">0.6</ResultValueLimit>
		///        <ResultValueLimit Type="PhysicalUpper">0.000000</ResultValueLimit>
		///        <ResultValueLimit Type="DetectionLimit">0.36228162666888104</ResultValueLimit>
		///      </ResultValueLimits>
		///      <ExtData>
		///	   <ResultValue>
		///        <ExtData>
		///
		///    The above node will only be defined when considering the element succeeded fit.  The
		///    following xml nodes are defined when the element did not get a good fit.
        ///    
		///    <ElementResult>
		///      <Type>Result</Type>
		///      <Unit>%</Unit>
		///      <Status>FitFail</Status>
		///      <CalibrationStatus>NotSet</CalibrationStatus>
		///      <AcceptanceStatus>NotSet</AcceptanceStatus>
		///      <IsDeleted>False</IsDeleted>
		///      <ResultValue Type="0.000000%" Rel="0.000000">0.000000%</ResultValue>
		///      <ResultValueLimits>
		///        <ResultValueLimit Type="CalibrationLower">0.000000</ResultValueLimit>
		///        <ResultValueLimit Type="CalibrationUpper">0.000000</ResultValueLimit>
		///        <ResultValueLimit Type="PhysicalLower">0.000000</ResultValueLimit>
		///        <ResultValueLimit Type="PhysicalUpper">0.000000</ResultValueLimit>
		///        <ResultValueLimit Type="DetectionLimit">0.000000</ResultValueLimit>
		///      </ResultValueLimits>
		///      <BackgroundType>Mg</BackgroundType>
		///    </ElementResult>
		/// 
		/// </summary>
		/// <returns> Whether the operation was successful. </returns>
		private bool ProcessElementResult(LocalTPDataTier.MakeDataTbl makeDataTbl)
		{
			bool retVal = true;
			string type = "undefined";
			string flag = "";
			bool isDone = false;
			
			//handle attributes
			while (mReader.MoveToNextAttribute() && (retVal) && (!isDone))
			{
				switch (mReader.Name)
				{
					case "Unit":
						mDBField = makeDataTbl.FindAddCol("Unit", "System.String", true);
						makeDataTbl.AddData(mDBField, mReader.Value);
						break;
					case "IsDeleted":
						mDBField = makeDataTbl.FindAddCol("IsDeleted", "System.String", true);
						makeDataTbl.AddData(mDBField, mReader.Value);
						break;
					case "StatType":
						// StatType must come before Status, CalibrationStatus and
						// AcceptanceStatus, because those are kept only when type is already
						// "Result" (or "Reported"); type starts as "undefined".
						if (mReader.Value == "None" || mReader.Value == "Mean") 
						{
							type = "Result";
						} 
						else if (mReader.Value == "Reported") 
						{
							type = "Reported";
						}
						else if (mReader.Value == "StdDev")
						{
							type = "StdDev";
						}
						else if (mReader.Value == "RStdDev")
						{
							type = "RelStdDev";
						}
						else 
						{
							// Other stat types are used as column names, with '-' turned into '_'.
							type = mReader.Value.Replace("-", "_");
						}
						break;
					case "Status":
						if (type == "Result") 
						{
							mDBField = makeDataTbl.FindAddCol("Status", "System.String", true);
							makeDataTbl.AddData(mDBField, mReader.Value);
                            
							// Q and C show "<" or ">" for under and over range; flag carries the
							// calibration mark into RptResult.
							if (mReader.Value == "UnderRange") 
							{
								mDBField = makeDataTbl.FindAddCol("Q", "System.String", true);
								makeDataTbl.AddData(mDBField, "<");
							} 
							else if (mReader.Value == "OverRange") 
							{
								mDBField = makeDataTbl.FindAddCol("Q", "System.String", true);
								makeDataTbl.AddData(mDBField, ">");
							}
						}

						break;
					case "CalibrationStatus":
						if (type == "Result" || type == "Reported") 
						{
							mDBField = makeDataTbl.FindAddCol("CalibrationStatus", "System.String", true);
							makeDataTbl.AddData(mDBField, mReader.Value);
							
							if (mReader.Value == "UnderRange") 
							{
								mDBField = makeDataTbl.FindAddCol("C", "System.String", true);
								makeDataTbl.AddData(mDBField, "<");
								flag = "<";
							}
							else if (mReader.Value == "OverRange") 
							{
								mDBField = makeDataTbl.FindAddCol("C", "System.String", true);
								makeDataTbl.AddData(mDBField, ">");
								flag = ">";
							}
						}
						break;
					case "AcceptanceStatus":
						if (type == "Result")
						{
							mDBField = makeDataTbl.FindAddCol("AcceptanceStatus", "System.String", true);
							makeDataTbl.AddData(mDBField, mReader.Value);
						}
						break;	
				}
			}


			//handle child nodes
			while(mReader.Read() && (retVal) && (!isDone))
			{
				if(mReader.IsStartElement() && !mReader.IsEmptyElement)
				{
					if(mReader.Name == "ResultValue")
					{
						ProcessV03ResultValue(makeDataTbl, type, flag);
					}
					else if(mReader.Name == "ResultValueLimits")
					{
						ProcessResultValueLimits(makeDataTbl);
					}
					else if (mReader.Name == "ExtData") 
					{
						ProcessElementExtData(makeDataTbl, type);
					}
				}
				else if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "ElementResult")
				{
					isDone = true;
					break;
				}
			}

			return retVal;
		}

		/// <summary>
		/// Process V2 version of the result value.
		/// </summary>
		/// <returns> </returns>
		private bool ProcessV03ResultValue(LocalTPDataTier.MakeDataTbl makeDataTbl, string type, string flag)
		{
			bool retVal = true;
			bool isDone = false;
			double result = 0.0;
			string subType = null;

			//now read the value from this tag and be done
			if (mReader.HasAttributes) 
			{
				while (mReader.MoveToNextAttribute() && (retVal) && (!isDone))
				{
					if (mReader.Name == "SubType")
					{
						subType = mReader.Value;
						// Subtype columns are prefixed by the stat type except for Result, e.g.
						// type "StdDev" and SubType "Abs" gives column "StdDev_Abs".
						if (type != "Result")
						{
							subType = type + "_" + subType;
						}

						while(mReader.Read())
						{
							if(mReader.NodeType == XmlNodeType.Text && mReader.HasValue)
							{
								double subTypeValue;
								if (mReader.Value != "NaN" && double.TryParse(mReader.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out subTypeValue))
								{									
									mDBField = makeDataTbl.FindAddCol(subType, "System.Double", true);
									makeDataTbl.AddData(mDBField, subTypeValue);
								
								}
							}
							else if((mReader.NodeType == XmlNodeType.EndElement) && (mReader.Name == "ResultValue"))
							{
								isDone = true;
								break;
							}
						}
					}
				}
			}
			else
			{
				while(mReader.Read())
				{
					if(mReader.NodeType == XmlNodeType.Text && mReader.HasValue)
					{
						if (mReader.Value != "NaN" && double.TryParse(mReader.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
						{									
							mDBField = makeDataTbl.FindAddCol(type, "System.Double", true);
							// The value is rounded to 5 decimals by formatting and parsing back,
							// both in the current culture.
							makeDataTbl.AddData(mDBField, Convert.ToDouble(result.ToString("f5")));
							if (type == "Reported") 
							{
								// RptResult is text with 4 decimals and the calibration flag in
								// front, e.g. "<0.3623".
								string resultStr = result.ToString("f4");
								mDBField = makeDataTbl.FindAddCol("RptResult", "System.String", true);
								makeDataTbl.AddData(mDBField, flag + resultStr);
							}
						}
					}
					else if((mReader.NodeType == XmlNodeType.EndElement) && (mReader.Name == "ResultValue"))
						break;
				}
			}

			return retVal;
		}
	
		private bool ProcessResultValueLimits(LocalTPDataTier.MakeDataTbl makeDataTbl)
		{
			bool retVal = true;
			bool isDone = false;

			while(mReader.Read() && (retVal) && (!isDone))
			{
				if(mReader.IsStartElement() && !mReader.IsEmptyElement)
				{
					if(mReader.Name == "ResultValueLimit")
					{
						ProcessResultValueLimit(makeDataTbl);
					}
				}
				else if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "ResultValueLimits")
				{
					isDone = true;
					break;
				}
			}

			return retVal;
		}

		private bool ProcessResultValueLimit(LocalTPDataTier.MakeDataTbl makeDataTbl)
		{
			bool retVal = true;
			bool isDone = false;
			double limValue = 0.0;

			string limType = null;

			while (mReader.MoveToNextAttribute() && (retVal) && (!isDone))
			{
				if (mReader.Name == "Type")
				{
					limType = mReader.Value;
					break;
				}
			}

			while(mReader.Read())
			{
				if(mReader.NodeType == XmlNodeType.Text && mReader.HasValue)
				{
					// Non-numeric and "NaN" limits are skipped, so that limit column stays empty
					// for this row.
					if (mReader.Value != "NaN" && double.TryParse(mReader.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out limValue))
					{									
						// The column name comes from the Type attribute; with no Type attribute
						// limType is null.
						mDBField = makeDataTbl.FindAddCol(limType, "System.Double", true);
						makeDataTbl.AddData(mDBField, limValue);
					}
				}
				else if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "ResultValueLimit")
					break;
			}

			return retVal;
		}

		private void ProcessElementExtData(LocalTPDataTier.MakeDataTbl makeDataTbl, string type) 
		{
			bool retVal = true;
			bool isDone = false;

			while (mReader.Read() && retVal && !isDone) 
			{
				if (mReader.IsStartElement()) 
				{
					if (mReader.Name == "ResultValue") 
					{
						ProcessV03ResultValue(makeDataTbl, type, "");
					} 
					else if (mReader.Name == "Bond") 
					{
						ProcessBond(makeDataTbl, type);
					}
				} 
				else if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "ExtData")
				{
					isDone = true;
					break;
				}
			}
		}

		private void ProcessBond(LocalTPDataTier.MakeDataTbl makeDataTbl, string type) 
		{
			bool retVal = true;
			bool isDone = false;

			while (mReader.MoveToNextAttribute() && (retVal) && (!isDone))
			{
				if (mReader.Name == "Notation")
				{
					// Only the first Notation attribute is stored, under a column named after the
					// stat type, e.g. "Result_Notation".
					mDBField = makeDataTbl.FindAddCol(type + "_" + mReader.Name, "System.String", true);
					makeDataTbl.AddData(mDBField, mReader.Value);
					return;
				}
			}
		}
		private void ProcessExtData() 
		{
			bool retVal = true;
			bool isDone = false;

			while (mReader.Read() && (retVal) && (!isDone)) 
			{
				if (mReader.IsStartElement() && !mReader.IsEmptyElement) 
				{
					switch (mReader.Name) 
					{
						case "Base":
							string name = mReader.Name;
							mReader.Read();
							if(mReader.NodeType == XmlNodeType.Text && mReader.HasValue)
							{
								mDBField = mSampleData.FindAddCol(name, "System.String", true);
								mSampleData.AddData(mDBField, mReader.Value);
							}
							break;
						// Plain text values are stored under their own tag name as sample columns.
						case "MeasDuration":				// Current Used in V1 XML file.
							name = mReader.Name;
							mReader.Read();
							if(mReader.NodeType == XmlNodeType.Text && mReader.HasValue)
							{
								mDBField = mSampleData.FindAddCol(name, "System.String", true);
								mSampleData.AddData(mDBField, mReader.Value);
							}
							break;
						case "ModeGrade":
							ProcessModeGrade();
							break;
						case "SampleIDs":
							ProcessV03SampleIDs();
							break;
						case "DateTime":
							mReader.Read();
							if (mReader.NodeType == XmlNodeType.Text && mReader.HasValue) 
							{
								string fileDateTime = mReader.Value;
								mDBField = mSampleData.FindAddCol("DateTime", "System.DateTime", true);
								mSampleData.AddData(mDBField, fileDateTime.Replace("T", " "));
							}
							break;
					}
				} 
				else if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "ExtData")
				{
					return;
				}
			}
		}

		/// <summary>
		/// V3.x processing of the SampleID portion of the xml file.
		/// </summary>
		/// <returns> Whether the process was successful or not. </returns>
		private void ProcessV03SampleIDs()
		{
			bool retVal = true;
			bool isDone = false;
			
			while(mReader.Read() && (retVal) && (!isDone))
			{
				if(mReader.IsStartElement() && !mReader.IsEmptyElement)
				{
					if(mReader.Name == "SampleID")
					{
						ProcessV03SampleID();
					}
					else if(mReader.Name == "ModeGrade")
					{
						ProcessModeGrade();
					}
					else if(mReader.Name == "CamPic")
					{
						ProcessCamPic();
					}
				}
				else if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "SampleIDs")
					return;
			}

		}


		/// <summary>
		/// V3.x processing of the SampleID part of the xml file.  In this version
		/// we encode the enabled node of the format.  When the "Enable = False" we
		/// do not copy the following formatted value.
		/// </summary>
		/// <returns> Whether the process was successful or not. </returns>
		private bool ProcessV03SampleID()
		{
			bool retVal = true;
			bool isDone = false;
			string idName = null;
			string idValue = null;

			while(mReader.Read() && (retVal) && (!isDone))
			{
				if(mReader.IsStartElement() && !mReader.IsEmptyElement)
				{
					switch(mReader.Name)
					{
						case "IDName":
							mReader.Read();
							if(mReader.NodeType == XmlNodeType.Text && mReader.HasValue)
							{
								// Only the ID name is trimmed; the value is kept as written.
								idName = mReader.Value.Trim();
							}
							break;
						case "IDValue":
							mReader.Read();
							if(mReader.NodeType == XmlNodeType.Text && mReader.HasValue)
							{
								idValue = mReader.Value;
							}
							break;
						case "Format":
							bool isEnabled = ProcessV03Format();
							// The ID is stored only when Format comes after IDName and IDValue and
							// is enabled; storing ends the scan early, so the rest of this
							// SampleID is left for the caller's loop.
							if (isEnabled) 
							{
								mDBField = mSampleData.FindAddCol(idName, "System.String", true);
								mSampleData.AddData(mDBField, idValue);
								isDone = true;
							}
							break;
					}				
				}
				else if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "SampleID")
				{
					isDone = true;
					break;
				}
			}
			return retVal;
		}

		/// <summary>
		/// V3.x processing of the Format part of the xml file.  This method is called
		/// from ProcessV03SampleID to determine whether the sample ID should 
		/// be stored to the record set.  We do not store the result.
		/// </summary>
		/// <returns> Whether the format was enabled or not. </returns>
		private bool ProcessV03Format()
		{
			bool retVal = true;
			bool isDone = false;
			bool isEnabled = false;

			while(mReader.Read() && (retVal) && (!isDone))
			{
				if(mReader.IsStartElement() && !mReader.IsEmptyElement)
				{
					switch(mReader.Name)
					{
						case "Enabled":
							mReader.Read();
							if (mReader.NodeType == XmlNodeType.Text && mReader.HasValue)
							{
								// Only the exact text "True" enables the ID; any other text, or no
								// Enabled node, disables it.
								isEnabled = (mReader.Value == "True");
							}
							break;
						// A nested Format element is skipped up to its own end tag, so its closing
						// tag does not end the outer Format early.
						case "Format":
							while(mReader.Read())
							{
								if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "Format")
								{
									break;
								}
							}
							break;
					}				
				}
				else if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "Format")
				{
					isDone = true;
					break;
				}
			}
			return isEnabled;
		}


		/// <summary>
		/// V3.x processing of the ModeGrade part of the xml file.
		/// </summary>
		/// <returns> Whether the process was successful or not. </returns>
		private bool ProcessModeGrade()
		{
			bool retVal = true;
			bool isDone = false;

			while(mReader.Read() && (retVal) && (!isDone))
			{
				if(mReader.IsStartElement() && !mReader.IsEmptyElement)
				{
					switch(mReader.Name)
					{
						case "Name":
							mReader.Read();
							if(mReader.NodeType == XmlNodeType.Text && mReader.HasValue)
							{
								mDBField = mSampleData.FindAddCol("GradeName", "System.String", true);
								mSampleData.AddData(mDBField, mReader.Value);
							}
							break;
						case "Alias":
							mReader.Read();
							if(mReader.NodeType == XmlNodeType.Text && mReader.HasValue)
							{
								mDBField = mSampleData.FindAddCol("GradeAlias", "System.String", true);
								mSampleData.AddData(mDBField, mReader.Value);
							}
							break;
						case "Mode":
							mReader.Read();
							if(mReader.NodeType == XmlNodeType.Text && mReader.HasValue)
							{
								mDBField = mSampleData.FindAddCol("GradeMode", "System.String", true);
								mSampleData.AddData(mDBField, mReader.Value);
							}
							break;
						case "Limits":
							mReader.Read();
							if(mReader.NodeType == XmlNodeType.Text && mReader.HasValue)
							{
								mDBField = mSampleData.FindAddCol("GradeLimits", "System.String", true);
								mSampleData.AddData(mDBField, mReader.Value);
							}
							break;
						case "Result":
							mReader.Read();
							if(mReader.NodeType == XmlNodeType.Text && mReader.HasValue)
							{
								mDBField = mSampleData.FindAddCol("GradeResult", "System.String", true);
								mSampleData.AddData(mDBField, mReader.Value);
							}
							break;
					}				
				}
				else if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "ModeGrade")
				{
					isDone = true;
					break;
				}
			}


			return retVal;
		}

	
		/// <summary>
		/// V3.x processing of the CamPic node parts of the xml file.
		/// </summary>
		/// <returns> Whether the process was successful or not. </returns>
		private bool ProcessCamPic()
		{
			bool retVal = true;
			bool isDone = false;	
			
			while(mReader.Read() && (retVal) && (!isDone))
			{
				if(mReader.IsStartElement() && !mReader.IsEmptyElement)
				{
					if(mReader.Name == "Name")
					{
						mReader.Read();
						if(mReader.NodeType == XmlNodeType.Text && mReader.HasValue)
						{											
							bool exists = false;

							// Check if the image file exists.
							string path = Path.Combine(Path.GetDirectoryName(Connection), mReader.Value);
							if (IsInsideFolder(Path.GetDirectoryName(Connection), path) && File.Exists(path)) 
							{
								exists = true;
							} 
							else 
							{
								// In case of Batch .pkz file, image file name is <sample name>.jpg
								// Sample fie name is different from image file name.
								// Check if file exists with actual(sample name).jpg as file name 
								// and use it if it exists.
								string fileName = Path.GetFileNameWithoutExtension(Connection);
								// Fallback for batch files: if the sample file name contains the
								// stored image base name, the image is looked up as the sample
								// file name with the stored extension, e.g. "Batch_S01.xml" with
								// "S01.jpg" tries "Batch_S01.jpg".
								string imageFilename = Path.GetFileNameWithoutExtension(mReader.Value);
								string extension = Path.GetExtension(mReader.Value);
								// An empty image base name is contained in every string, so a bare
								// extension also reaches this branch and tries the sample file
								// name with that extension.
								if (fileName.Contains(imageFilename)) 
								{
									imageFilename = Path.ChangeExtension(fileName, extension);
									path = Path.Combine(Path.GetDirectoryName(Connection), imageFilename);
									// The fallback path is checked against the same folder rule as
									// the first path.
									if (IsInsideFolder(Path.GetDirectoryName(Connection), path) && File.Exists(path)) 
									{
										exists = true;
									}
								}
							}
							if (exists) 
							{
								// Update Boolean field.
								mDBField = mSampleData.FindAddCol("HasPicture", "System.Boolean", true);
								mSampleData.AddData(mDBField, true);
                        
								if (mIncludePic) 
								{
									// Load the image.
									using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
									{
										// The buffer is sized from the file length, so the whole
										// image is kept in memory; Convert.ToInt32 throws for
										// files over int.MaxValue bytes.
										byte[] pictureData = new byte[fs.Length];
										// A single Read call is relied on to fill the buffer; its
										// return count is not checked.
										fs.Read(pictureData, 0, Convert.ToInt32(fs.Length));

										// Update binary data field.
										mDBField = mSampleData.FindAddCol("Picture", "System.Byte[]", true);
										mSampleData.AddData(mDBField, pictureData);
									}
								}								
							}
						}
					}
				}
				else if(mReader.NodeType == XmlNodeType.EndElement && mReader.Name == "CamPic")
				{
					isDone = true;
					break;
				}
			}

			return retVal;
		}

		/// <summary>
		/// Determines whether the given path lies within the given folder.
		/// </summary>
		private static bool IsInsideFolder(string folder, string path)
		{
			// Resolves both sides to absolute paths so that ".." segments or a rooted image name
			// cannot place the picture outside the result file's folder; an empty folder is
			// treated as the current directory.
			string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
			// The trailing separator stops a sibling folder sharing a prefix from passing, e.g.
			// base "C:\data\" rejects "C:\data2\a.jpg" that a bare "C:\data" prefix would accept.
			if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				baseFull += Path.DirectorySeparatorChar;
			}
			string full = Path.GetFullPath(path);
			// The comparison ignores case, matching the case-insensitive file system on Windows.
			return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
		}
	}
}
