// Stand-in for the host's (the Sherpa session client's) sample browser dialog, which cannot be had
// here: a plain form that shows the Samples table of the BSTier's browse data in the grid, lets the
// user choose rows (Select All, Deselect All, Clear Filter) and on OK writes the chosen rows' key
// column to the parameters' SampleIDs, in grid order.
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using Sherpa.BSTierInterface;
using Topos.ToposExceptions;

namespace Sherpa.SherpaBSTier
{
    public class BrowserSelectBaseDlg : Form, IBSTierSetup
    {
        protected Panel panelData;
        protected Panel pnlOptions;
        protected Panel panelButtons;
        protected Panel pnlSelected;
        protected Panel pnlMain;
        protected Panel pnlTabs;
        protected Panel pnlMonitor;
        protected Button btnSelectAll;
        protected Button btnDeselectAll;
        protected Button btnMonitorOK;
        protected UltraGrid ultraGrid1;
        private Button btnClearFilter;
        private Button btnOK;
        private Button btnCancel;
        private Label lblFilter;

        protected string mManualSelectKey;
        protected ColFilterList mColFilterList;
        protected bool mIsMonitor;
        protected DataView mDataView;
        protected DataSet mDs;

        private readonly BSTier mBSTier;
        private readonly BrowserParam mBrowserParam;

        public BrowserSelectBaseDlg()
        {
            CreateControls();
            mManualSelectKey = DefineManualSelectKey();
        }

        public BrowserSelectBaseDlg(BSTier bsTier, ISetupParams brParam) : this()
        {
            mBSTier = bsTier;
            mBrowserParam = brParam as BrowserParam;
        }

        private void CreateControls()
        {
            panelData = new Panel { Dock = DockStyle.Fill };
            pnlOptions = new Panel { Dock = DockStyle.Bottom, Height = 104 };
            panelButtons = new Panel { Dock = DockStyle.Bottom, Height = 64 };
            pnlSelected = new Panel { Dock = DockStyle.Bottom, Height = 40 };
            pnlMain = new Panel { Dock = DockStyle.Fill };
            pnlTabs = new Panel { Dock = DockStyle.Left, Width = 160 };
            pnlMonitor = new Panel { Dock = DockStyle.Bottom, Height = 64, Visible = false };
            ultraGrid1 = new UltraGrid { Dock = DockStyle.Fill };
            btnSelectAll = new Button { Text = "Select All", Size = new Size(112, 24) };
            btnDeselectAll = new Button { Text = "Deselect All", Size = new Size(112, 24) };
            btnClearFilter = new Button { Text = "Clear Filter", Location = new Point(446, 8), Size = new Size(112, 24) };
            btnMonitorOK = new Button { Text = "Monitor OK", Size = new Size(72, 24) };
            btnOK = new Button { Text = "OK", Location = new Point(784, 16), Size = new Size(72, 24) };
            btnCancel = new Button { Text = "Cancel", Location = new Point(872, 16), Size = new Size(72, 24) };
            lblFilter = new Label { Location = new Point(8, 12), Size = new Size(430, 20) };

            pnlSelected.Controls.AddRange(new Control[] { lblFilter, btnClearFilter, btnSelectAll, btnDeselectAll });
            panelData.Controls.Add(ultraGrid1);
            panelData.Controls.Add(pnlSelected);
            pnlMain.Controls.Add(panelData);
            pnlMain.Controls.Add(pnlTabs);
            panelButtons.Controls.AddRange(new Control[] { btnOK, btnCancel });
            pnlMonitor.Controls.Add(btnMonitorOK);
            Controls.AddRange(new Control[] { pnlMain, pnlOptions, panelButtons, pnlMonitor });
            Text = "Sample Browser";

            btnSelectAll.Click += delegate { SelectRows(true); };
            btnDeselectAll.Click += delegate { SelectRows(false); };
            btnClearFilter.Click += delegate { ClearFilter(); };
            btnOK.Click += delegate { CloseWith(DialogResult.OK); };
            btnMonitorOK.Click += delegate { CloseWith(DialogResult.OK); };
            btnCancel.Click += delegate { CloseWith(DialogResult.Cancel); };
        }

        private void SelectRows(bool select)
        {
            for (int i = 0; i < ultraGrid1.Rows.Count; i++)
                ultraGrid1.Rows[i].Selected = select;
        }

        private void ClearFilter()
        {
            if (mColFilterList != null)
                foreach (string column in mColFilterList.FilterColNames() ?? new string[0])
                    mColFilterList.DeleteFilter(column);
            foreach (ColumnFilter filter in ultraGrid1.DisplayLayout.Bands[0].ColumnFilters.Filters.Values)
                filter.FilterConditions.Clear();
            ultraGrid1.DisplayLayout.RefreshFilters();
            OnFilterCleared();
        }

        /// <summary>OK sets DialogResult before the parameters are written, so the writers can read it.</summary>
        private void CloseWith(DialogResult result)
        {
            DialogResult = result;
            if (result == DialogResult.OK)
                InitToBrowserParam();
            if (!Modal)
                Close();
        }

        protected DataSet DataSetRef
        {
            get { return mDs; }
        }

        /// <summary>The column whose values identify the chosen samples.</summary>
        protected virtual string DefineManualSelectKey()
        {
            return "SamplesID";
        }

        /// <summary>Writes the key column of the chosen rows to SampleIDs, in grid order.</summary>
        protected virtual void InitToBrowserParam()
        {
            if (mBrowserParam == null)
                return;
            mBrowserParam.SampleIDs.Clear();
            for (int i = 0; i < ultraGrid1.Rows.Count; i++)
            {
                UltraGridRow row = ultraGrid1.Rows[i];
                DataRowView item = row.ListObject as DataRowView;
                if (row.Selected && !row.IsFilteredOut && item != null)
                    mBrowserParam.SampleIDs.Add(item[mManualSelectKey]);
            }
        }

        protected virtual void InitFromBrowserParam()
        {
        }

        protected virtual void OnFilterCleared()
        {
            FilterChanged();
        }

        /// <summary>The monitor's data view follows the filter list.</summary>
        protected void InitDataViewFilters()
        {
            if (mDataView != null)
                mDataView.RowFilter = mColFilterList == null ? "" : mColFilterList.BuildDataViewFilters();
        }

        /// <summary>Shows the filter in force and how many rows pass it.</summary>
        protected void FilterChanged()
        {
            int passing = 0;
            for (int i = 0; i < ultraGrid1.Rows.Count; i++)
                if (!ultraGrid1.Rows[i].IsFilteredOut)
                    passing++;
            string filter = mColFilterList == null ? "" : mColFilterList.BuildDataViewFilters();
            lblFilter.Text = string.Format("Filter: {0} ({1} of {2} rows)", filter == "" ? "none" : filter, passing, ultraGrid1.Rows.Count);
        }

        /// <summary>Binds the Samples table of the BSTier's browse data to the grid.</summary>
        protected void ApplyBrowserData()
        {
            try
            {
                mDs = mBSTier.GetBrowserData();
            }
            catch (BSTierException e)
            {
                MessageBox.Show(this, e.Message + (e.InnerException == null ? "" : Environment.NewLine + e.InnerException.Message), Text);
                mDs = new DataSet();
            }
            DataTable samples = mDs.Tables["Samples"];
            mDataView = samples == null ? null : new DataView(samples);
            ultraGrid1.DataSource = samples;
            InitDataViewFilters();
            FilterChanged();
        }

        protected void InitMonitorMode(object monitor)
        {
            IsMonitor = true;
        }

        public bool IsMonitor
        {
            set
            {
                mIsMonitor = value;
                pnlMonitor.Visible = value;
            }
        }

        public ColFilterList FilterList
        {
            set { mColFilterList = value; }
        }

        public bool GetStatus()
        {
            return DialogResult == DialogResult.OK;
        }

        public void Execute()
        {
            ShowDialog();
        }
    }
}
