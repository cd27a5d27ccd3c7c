using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

using Sherpa.SherpaBSTier;

using Topos.ToposExceptions;

namespace MelvoTor.Data
{
	/// <summary>
	/// Summary description for MonitorBrowserParam.
	/// </summary>
	/// 
	/// NOTE!!! When chaging this object or any of its bases, remember that
	///			Any Serializable object MUST HAVE A DEFAULT CONSTRUCTOR!!!
	///			Test this by creating a new set of params and saving it and 
	///			the loading it again
	///			
	///			You also MUST have the the standard ISerializable constructor
	///			DESPITE THE FACT THAT THE COMPILER DOES NOT TELL YOU THAT!!!
	///			failure to observe this may cause DLLs to fail when loaded into 
	///			AppDomains
	
	
	[Serializable()]
	public class MonitorBrowserParam : MelvoTor.Data.FileParams , IMonitorParam, ISerializable
	{
		Sherpa.SherpaBSTier.ColFilterList mFilterList;
		int mVersion = 1;

		public MonitorBrowserParam() : base(){}
		
		//!!!!!!deserializing constructor!!!!!!
		//deserializing calls base constructors FIRST!

		protected MonitorBrowserParam(
			SerializationInfo info, StreamingContext ctxt)
			: base(info, ctxt) 
		{
			//Internal Version Control
			info.GetInt32("MonitorBrowserVersion");

			// The base constructor has already run, so the file and type lists here are empty.
			// This stored value may be null, because an empty filter list is saved as null.
			mFilterList = (Sherpa.SherpaBSTier.ColFilterList)info.GetValue("FilterList", 
				typeof(Sherpa.SherpaBSTier.ColFilterList));

		}

		//This must be CONCRETE--called by all other serialize functions
		public override void GetObjectData(
			SerializationInfo info, StreamingContext ctxt) 
		{

			base.GetObjectData(info, ctxt);

			//Internal Version Control
			info.AddValue("MonitorBrowserVersion", mVersion);

			// An empty filter list is written as null and the field is also reset to null. The
			// FilterList getter then creates a new list when it is next read.
			if ( (mFilterList != null) && (mFilterList.Count > 0) )
			{
				info.AddValue("FilterList", mFilterList);
			}
			else
			{
				mFilterList = null;
				info.AddValue("FilterList", null);
			}



		}

		public Sherpa.SherpaBSTier.ColFilterList FilterList
		{
			get
			{
				// The list is created on first use, so this getter never returns null, even after
				// DeleteFilterList or a restore of a null list.
				if (mFilterList == null)
					mFilterList = new Sherpa.SherpaBSTier.ColFilterList();
				return mFilterList;
			}
		}


		public void DeleteFilterList()
		{
			mFilterList = null;
		}

		public Sherpa.SherpaBSTier.ColFilterList GetNewFilterList()
		{
			// This replaces any existing list, so filters that were already added are dropped.
			mFilterList = new Sherpa.SherpaBSTier.ColFilterList();
			return mFilterList;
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
}
