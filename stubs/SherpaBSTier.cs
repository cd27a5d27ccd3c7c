// Stand-in for the host's (the Sherpa session client's) add-in base types, which cannot be had here:
// IAddInMgr, BSTierInfo, AcquisitionType and the BSTier base class. The host drives a BSTier through
// its protected members; the few public calls at the end (Connect, RestoreSetupParams, RunSetup,
// Acquire) are that part of the host, for the example host program and the tests.
using System;
using System.Collections;
using System.Data;
using System.IO;
using Sherpa.BSTierInterface;
using Topos.DatabaseTypes;
using Topos.TPDataTier;
using Topos.TPDBConnection;

namespace Sherpa.SherpaBSTier
{
    public interface IAddInMgr
    {
        BSTier GetBSTier(BSTierInfo bsTierInfo);
        ArrayList GetDataTypeList();
        byte[] GetWhat();
    }

    public class BSTierInfo
    {
        public string DataTypeName { get; set; }
    }

    public enum AcquisitionType
    {
        normal,
        countsOnly,
        samples,
        preview
    }

    public abstract class BSTier
    {
        public enum AddInTypeEnum
        {
            MDIFORM_CHILD
        }

        protected bool mRequeryEnable;
        protected bool mAppendEnable;
        protected bool mDeleteEnabled;
        protected bool mRefreshEnable;
        protected bool mIsMonitorMode;
        protected bool mIsMonitorRT;
        protected bool mIsMonitorStarted;
        protected AcquisitionType mAcquisitionType = AcquisitionType.normal;
        /// <summary>The host's data set of the session.</summary>
        protected DataSet mDataSet = new DataSet();

        private ISetupParams mSetupParams;

        public AddInTypeEnum AddInType { get; set; }

        protected abstract Provider ProviderRef { get; }
        protected abstract void EstablishDataTiers();
        protected abstract void EstablishDepSessionObjects();
        protected abstract ISetupParams EstablishSetupParams();
        protected abstract ISetupParams EstablishSetupParams(Stream stream);
        protected abstract IBSTierSetup InvokeBSTierSetup();
        protected abstract DataSet GetData();

        public abstract DataSet GetBrowserData();
        public abstract void EstablishProvider(DBConnection dbCon);
        public abstract ProviderType[] GetProviderList();
        public abstract bool HasAddinConnectionHandler();
        public abstract void TestConnection();
        public abstract object GetDepSessionObject();

        public virtual void AddMonitorMessage(string msg)
        {
        }

        public virtual void AddMonitorSampleStatus(string msg)
        {
        }

        /// <summary>Relates the two tables unless a relation of that name is there already.</summary>
        protected void AddRelation(DataSet dataSet, string parentTbl, string parentCol, string childTbl,
            string childCol, string relName, bool createConstraints)
        {
            if (dataSet.Relations.Contains(relName))
                return;
            dataSet.Relations.Add(new DataRelation(relName, dataSet.Tables[parentTbl].Columns[parentCol],
                dataSet.Tables[childTbl].Columns[childCol], createConstraints));
        }

        /// <summary>The number of the current append to the host's data set.</summary>
        protected int AppendId { get; set; }

        /// <summary>Puts the tier in the append state: the next GetData adds to the host's data set.</summary>
        protected void AppendState()
        {
            mAcquisitionType = AcquisitionType.samples;
        }

        /// <summary>Gives the append a host data set to add to.</summary>
        protected void AppendSetup()
        {
            if (mDataSet == null)
                mDataSet = new DataSet();
        }

        /// <summary>Appended rows keep the data set's defaults; the host has no other append options here.</summary>
        protected void AppendDefault()
        {
        }

        /// <summary>Set by the tier when it replaces the query parameters it was given.</summary>
        protected ISetupParams BaseISetupParams
        {
            set { mSetupParams = value; }
        }

        // ---- The host's part ----

        /// <summary>The query parameters the host saves and restores.</summary>
        public ISetupParams SetupParams
        {
            get { return mSetupParams; }
        }

        /// <summary>The host's data set: what the last acquisition or monitor hand-over gave.</summary>
        public DataSet DataSet
        {
            get { return mDataSet; }
        }

        /// <summary>Connects the tier: its provider gets the connection's folder.</summary>
        public void Connect(DBConnection dbCon)
        {
            EstablishProvider(dbCon);
            ProviderFileTxt provider = ProviderRef as ProviderFileTxt;
            DBConFile dbConFile = dbCon as DBConFile;
            if (provider != null && dbConFile != null)
                provider.Connection = dbConFile.Path;
            EstablishDataTiers();
            mSetupParams = EstablishSetupParams();
            EstablishDepSessionObjects();
        }

        /// <summary>Restores a saved query.</summary>
        public ISetupParams RestoreSetupParams(Stream stream)
        {
            mSetupParams = EstablishSetupParams(stream);
            return mSetupParams;
        }

        /// <summary>Runs the tier's setup; true when the user confirmed it.</summary>
        public bool RunSetup()
        {
            IBSTierSetup setup = InvokeBSTierSetup();
            if (setup == null)
                return false;
            setup.Execute();
            return setup.GetStatus();
        }

        /// <summary>Loads the session data of the current query.</summary>
        public DataSet Acquire()
        {
            mDataSet = GetData();
            return mDataSet;
        }
    }
}
