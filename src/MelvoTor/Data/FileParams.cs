using System;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

using Sherpa.SherpaBSTier;

using Topos.ToposExceptions;

namespace MelvoTor.Data
{
	/// <summary>
	/// Summary description for FileParams.
	/// </summary>
	/// 
	/// NOTE!!! When chaging this object or any of its bases, remember that
	///			Any Serializable object MUST HAVE A DEFAULT CONSTRUCTOR!!!
	///			Test this by creating a new set of params and saving it and 
	///			the loading again
	///			
	///			You also MUST have the the standard ISerializable constructor
	///			DESPITE THE FACT THAT THE COMPILER DOES NOT TELL YOU THAT!!!
	///			failure to observe this may cause DLLs to fail when loaded into 
	///			AppDomains
	[Serializable()]
	public class FileParams : SampleBrowserParam, ISerializable
	{
		string mFilename;
		string mRootPath;
		int mLineCnt;
		int mSampleIdx;
		bool mIsXML = true;
		
		public FileParams()
		{
			// Every constructor creates all three collections, so the list methods can use them
			// without null checks.
			mFileList = new ArrayList();
			mTypeList = new ArrayList();
			mEOFLineCnt = new Hashtable();
		}
	
		
		//deserializing constructor
		protected FileParams(SerializationInfo info, StreamingContext ctxt)
			: base(info, ctxt)
		{
			// The file list, type list and end-of-file line counts are not read from the stream, so a
			// restored object always starts with them empty.
			mFileList = new ArrayList();
			mTypeList = new ArrayList();
			mEOFLineCnt = new Hashtable();

			// Saves made before FileParamsVersion hold none of the values below; they keep their defaults.
			foreach (SerializationEntry entry in info)
				if (entry.Name == "FileParamsVersion")
				{
					mFilename = info.GetString("Filename");
					mRootPath = info.GetString("RootPath");
					mLineCnt = info.GetInt32("LineCnt");
					mSampleIdx = info.GetInt32("SampleIdx");
					mIsXML = info.GetBoolean("IsXML");
				}
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext ctxt) 
		{
			base.GetObjectData(info, ctxt);
			info.AddValue("FileParamsVersion", 1);
			info.AddValue("Filename", mFilename);
			info.AddValue("RootPath", mRootPath);
			info.AddValue("LineCnt", mLineCnt);
			info.AddValue("SampleIdx", mSampleIdx);
			info.AddValue("IsXML", mIsXML);
		}


		public bool IsXML
		{
			set
			{
				mIsXML = value;
			}
			get
			{
				return mIsXML;
			}
		}

		public string Filename
		{
			set
			{
				mFilename = value;
			}

			get
			{
				return mFilename;
			}
		}

		public string RootPath
		{
			set
			{
				mRootPath = value;
			}
			get
			{
				return mRootPath;
			}
		}

		public int LineCnt
		{
			set
			{
				mLineCnt = value;
			}
			get
			{
				return mLineCnt;
			}
		}

		public int SampleIdx
		{
			set
			{
				mSampleIdx = value;
			}
			get
			{
				return mSampleIdx;
			}

		}

		//has to be a ref so that files added by the browser are in the list
		//when the return
		ArrayList mFileList;
		ArrayList mTypeList;
		Hashtable mEOFLineCnt;

		///This is the getter for Type List (sample.Type) 
		public ArrayList GetTypeList
		{
			get
			{
				return mTypeList;
			}
		}

		///This is the getter for File name List
		public ArrayList GetFileList
		{
			get
			{
				return mFileList;
			}
		}

		///Gets the FileCount
		///<returns>The count (Integer)</returns>
		public int GetFileCount
		{
			get
			{
				return mFileList.Count;
			}
		}

		///This clears the Files (mFileList)
		public void FileListClear()
		{
			// Clearing keeps the same list instance, so callers holding the list from GetFileList
			// see the change.
			if (mFileList != null)
				mFileList.Clear();

		}
        
        /// <summary>
        /// Adds a new file to the list
        /// </summary>
        /// <param name="file">the new file</param>
        public void FileListAdd(string file)
		{
			mFileList.Add(file);
		}
		
		///<summary>
		///sorts the file list by creation time
		///</summary>
		public void FileListSort()
		{
			// Each entry must be a file path string, because the sorter casts entries to string
			// and reads their creation time.
			mFileList.Sort(new MelvoTor.Data.FileDateSorter());
			
		}
        
        /// <summary>
        /// clears eofLineCnt(File name, Number of lines)
        /// </summary>
        public void EOFLineCntClear()
        {
            if (mEOFLineCnt != null)
            {
                mEOFLineCnt.Clear();
            }
            else
            {
                mEOFLineCnt = new Hashtable();
            }            
        }

        /// <summary>
        /// add eofLineCnt(File nanme, Number of lines) to the list
        /// </summary>
        /// <param name="filename">File name</param>
        /// <param name="eofLineCnt">Number of lines in file</param>
        public void EOFLineCntAdd(string filename, int eofLineCnt)
        {
            // Hashtable.Add throws if the file name is already present or is null, so clear the
            // table first when counts are recounted.
            mEOFLineCnt.Add(filename, eofLineCnt);
        }

        /// <summary>
        /// Find number of lines in file and set it to eofLineCnt 
        /// </summary>
        /// <param name="filename">File name</param>
        public int GetEOFLineCnt(string filename)
        {
            // -1 means no line count has been recorded for this file.
            int eofLineCnt = -1;
            
            object tmpEOFLineCnt = mEOFLineCnt[filename];
		    if (tmpEOFLineCnt != null)
		        eofLineCnt = (int)tmpEOFLineCnt;
		        
            return eofLineCnt;
        }

		public void TypeListClear()
		{
			if (mTypeList != null)
			{
				mTypeList.Clear();
				// Index 0 is filled with a placeholder so real sample types start at index 1.
				mTypeList.Add("Idx 0 Not Used");
			}
	
		}

		/// <summary>
		/// Searches backwards from startID down to 0 and returns the nearest index whose type
		/// equals the given type. A startID at or past the end of the list, or a negative one,
		/// gives -1.
		/// </summary>
		public int FindType(string type, int startID)
		{
			if (startID < mTypeList.Count)
			{
				while (startID >= 0)
				{
					if (mTypeList[startID].ToString() == type)
						return startID;
					startID--;
				}
			}
			return -1;
		}
		
		public int FindFirstSingle(string single, int startID)
		{
			// Only starts at an "Ave" entry. It walks back over the run of entries equal to single
			// and returns the first index of that run. For example, with [placeholder, A, S, S,
			// Ave], single "S" and startID 4, the result is 2.
			if ( ((startID < mTypeList.Count) ) && (mTypeList[startID].ToString() == "Ave") )
			{
				startID--;
				while(startID >=0 )
				{
					if (mTypeList[startID].ToString() != single)
						return startID + 1;
					else
						startID--;
				}
			}
			// Also returned when the run reaches index 0 without meeting a different entry.
			return -1;
		}


        public override void Save(Stream stream)
		{
			try
			{
				BinaryFormatter bFormatter = new BinaryFormatter();
				bFormatter.Serialize(stream, this);
			}
			catch(SerializationException ex)
			{
				// Serialization failures are wrapped in BSTierException, so callers only need to
				// catch that one type.
				throw new BSTierException("Failed Saving Session Query params", ex);
			}
			catch(System.Reflection.TargetInvocationException exX)
			{
				throw new BSTierException("Failed Saving Session Query params",  exX);
			}
			catch(System.SystemException ex)
			{
				throw new BSTierException("Failed Saving Session Query Params", ex);
			}
		}
}

	/// <summary>
	/// Lets a saved query stream build only the types that the query parameters are saved with: those
	/// of this add-in and of the host's parameter classes, and the ArrayList of chosen sample IDs.
	/// </summary>
	internal sealed class QueryParamsBinder : SerializationBinder
	{
		public override Type BindToType(string assemblyName, string typeName)
		{
			if (typeName == typeof(ArrayList).FullName)
				return typeof(ArrayList);
			string name = new System.Reflection.AssemblyName(assemblyName).Name;
			foreach (System.Reflection.Assembly assembly in new System.Reflection.Assembly[] { typeof(FileParams).Assembly, typeof(BrowserSelectBaseParam).Assembly })
			{
				Type type = assembly.GetName().Name == name ? assembly.GetType(typeName) : null;
				if (type != null)
					return type;
			}
			throw new SerializationException("Query parameters hold a type they are not saved with - " + typeName);
		}
	}
}
