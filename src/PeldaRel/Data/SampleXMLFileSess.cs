/*
 * Fills a DataSet from the inherited XML file reader in either browser mode or session mode. Each
 * mode first copies picture, element selection and ordering settings from the given FileParams
 * into inherited fields, then calls GetData.
 */
using System.Data;
using Sherpa.DataTierInterface;
using Sherpa.BSTierInterface;
using MelvoTor.Data;

namespace PeldaRel.Data
{
	public class SampleXMLFileSess : SampleXMLV03File, IGetData
	{
		public SampleXMLFileSess (string connection) : base (connection)
		{
			mKeySeedIncValue = 1;
			mIsService = false;
		}

		public void GetBrowserData(DataSet dataSet, ISetupParams setupParam)
		{						
			mIncludePic = false;
			mIsBrowser = true;
			// setupParam must be a FileParams; the next line dereferences the result.
			mFileParams = setupParam as FileParams; 	
			mElemSelect = mFileParams.GetElemSelect;
			mElemOrder = mFileParams.GetElemOrder;
			GetData(dataSet);			
		}

		public void GetSessionData(DataSet dataSet, ISetupParams setupParam)
		{							
			mFileParams = setupParam as FileParams;
			mIncludePic = mFileParams.IncludePictures;
			mIsBrowser = false;
			mElemSelect = mFileParams.GetElemSelect;
			mElemOrder = mFileParams.GetElemOrder;
			// Ordering wins over subset selection; if neither applies, mDisplayOrderElements keeps
			// its earlier value.
			if (mElemOrder.IsApplyElemOrder)
			{ mDisplayOrderElements = mElemOrder.GetElemOrderToApply(mElemSelect); }
			else if (mElemSelect.IsApplySubsetElements)
			{ mDisplayOrderElements = mElemSelect.GetSelectedElements(); }
			GetData(dataSet);
		}
	}
}
