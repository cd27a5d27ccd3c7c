/*
 * Supplies two add-in data types with their business tiers, and a browser dialog where the user
 * chooses how single readings are shown and whether pictures are included. The dialog copies its
 * radio and checkbox state to and from the SampleBrowserParam it was given, through
 * InitToBrowserParam and InitFromBrowserParam. The "Type" filter is kept in two forms that must
 * stay in step: clauses in mColFilterList and conditions on the grid's "Type" column, with data
 * view filters rebuilt in monitor mode. MonitorBrowserDlg starts the same dialog in monitor mode
 * and, after an OK close, passes the data set to a monitor callback.
 */
using System;
using System.Threading;
using System.Data.Odbc;
using System.Windows.Forms;
using System.Collections;
using System.ComponentModel;
using System.Drawing;

using Topos.TPDataTier;

using LocalTPDataTier;

using Infragistics.Win.UltraWinGrid;

namespace MelvoTor.Data
{
    /// <summary>
    /// Implements the interface for an IAddInMgr for communicating with instances
    /// of a Sherpa instance.
    /// </summary>
	public class AddInManager : Sherpa.SherpaBSTier.IAddInMgr
	{
		public AddInManager() {}
        /// <param name="bsTierInfo"></param>
        /// <returns></returns>
		public Sherpa.SherpaBSTier.BSTier GetBSTier(Sherpa.SherpaBSTier.BSTierInfo bsTierInfo)
        {
            Sherpa.SherpaBSTier.BSTier bsTier = null;

            // CompareTo returns 0 only for an exact match, so any other data type name leaves
            // bsTier null and null is returned to the caller.
            if(bsTierInfo.DataTypeName.CompareTo("Samples File") == 0)
            {
//		        Initialize the instance and set the AddInType to MDI child
		        bsTier = new BSTSamplesFile();
		        bsTier.AddInType = Sherpa.SherpaBSTier.BSTier.AddInTypeEnum.MDIFORM_CHILD;
            }
            else if(bsTierInfo.DataTypeName.CompareTo("Monitor") == 0)
            {
                bsTier = new BSTMonitor();
                bsTier.AddInType = Sherpa.SherpaBSTier.BSTier.AddInTypeEnum.MDIFORM_CHILD;
            }
			return bsTier;
		}
        /// <returns></returns>
        public ArrayList GetDataTypeList()
        {
            // These names must match the strings tested in GetBSTier; a listed name with no branch
            // there would yield a null tier.
            ArrayList retAl = new ArrayList();
            retAl.Add("Samples File");
            retAl.Add("Monitor");
            return retAl;
            
        }
        public byte[] GetWhat()
        {
            // Placeholder: supply the 64 add-in key bytes here.
            byte[] WhatBytes = new byte[64];

            return WhatBytes;
        }
	}
	/// <summary>
	/// Summary description for BrowserSelectionDlg.
	/// </summary>

	public class BrowserSelectionDlg : Sherpa.SherpaBSTier.BrowserSelectBaseDlg
	{
        private SampleBrowserParam mSmplBrowserParam;
        private GroupBox groupBox1;
        private RadioButton rdbSingleAsSample;
        private RadioButton rdbSingleAsReps;

        private string mDefineManualSelectKey = "LinePos";
        private CheckBox cbxIncludePictures;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		public BrowserSelectionDlg() : base()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

		}
		/// <summary>
		/// For XML file params the radio labels change to "Singles and Averages" and "Averages".
		/// For any other params, including ones that are not FileParams, the pictures checkbox is
		/// unchecked and hidden.
		/// </summary>
		public BrowserSelectionDlg(Sherpa.SherpaBSTier.BSTier bsTier,
						 Sherpa.BSTierInterface.ISetupParams brParam):
                         base(bsTier, brParam)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            // Checking this radio fires rdbSingleAsSample_CheckedChanged during construction, but
            // that handler does nothing unless the grid already has rows.
            rdbSingleAsSample.Checked = true;
            mSmplBrowserParam = brParam as SampleBrowserParam;
            FileParams fparams = mSmplBrowserParam as FileParams;
            if (fparams != null && fparams.IsXML)
            {
                rdbSingleAsSample.Text = "Singles and Averages";
                rdbSingleAsReps.Text = "Averages";
            }
            else
            {
                this.cbxIncludePictures.Checked = false;
                this.cbxIncludePictures.Visible = false;
            }
            
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
        public string ManualSelectKey { 
            get { return mDefineManualSelectKey; } 
            // The setter changes both the value DefineManualSelectKey returns and the inherited
            // mManualSelectKey field, keeping the two in step.
            set { mDefineManualSelectKey = value; mManualSelectKey = value; } }
		protected override string DefineManualSelectKey()
		{
			return mDefineManualSelectKey;
		}

		/// <summary>
		/// If neither radio is checked, SingleType keeps its earlier value. The base call runs
		/// last, after the sample-specific fields are written.
		/// </summary>
		protected override void InitToBrowserParam()
		{
            if (rdbSingleAsSample.Checked)
                mSmplBrowserParam.SingleType = SampleBrowserParam.SingleTypeEnum.SingleAsSample;
            else if (rdbSingleAsReps.Checked )
                mSmplBrowserParam.SingleType = SampleBrowserParam.SingleTypeEnum.SingleAsRepeat;

            mSmplBrowserParam.IncludePictures = cbxIncludePictures.Checked;

			base.InitToBrowserParam();
		}
		/// <summary>
		/// Setting a radio here fires its CheckedChanged handler. A stored SingleAsRepeat therefore
		/// reapplies the Type filter when the grid has rows and mDs is set.
		/// </summary>
		protected override void InitFromBrowserParam()
		{
            if (mSmplBrowserParam.SingleType == SampleBrowserParam.SingleTypeEnum.SingleAsRepeat)
                rdbSingleAsReps.Checked = true;
            else if (mSmplBrowserParam.SingleType == SampleBrowserParam.SingleTypeEnum.SingleAsSample)
                rdbSingleAsSample.Checked = true;
            cbxIncludePictures.Checked = mSmplBrowserParam.IncludePictures;


			base.InitFromBrowserParam();
		}
        /// <summary>
        /// Checking Singles as Samples fires the handler that clears the Type filter, so the radio
        /// and the filter agree again.
        /// </summary>
        protected override void OnFilterCleared()
        {
            rdbSingleAsSample.Checked = true;
            base.OnFilterCleared();
        }


      

        #region Set Visible
        public void ShowIncludePictures(bool showit)
        {
            cbxIncludePictures.Visible = showit;
        }

        #endregion
        #region Windows Form Designer generated code
        private void InitializeComponent() {
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.rdbSingleAsSample = new System.Windows.Forms.RadioButton();
			this.rdbSingleAsReps = new System.Windows.Forms.RadioButton();
			this.cbxIncludePictures = new System.Windows.Forms.CheckBox();
			this.panelData.SuspendLayout();
			this.pnlOptions.SuspendLayout();
			this.panelButtons.SuspendLayout();
			this.pnlSelected.SuspendLayout();
			this.pnlMain.SuspendLayout();
			this.pnlMonitor.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.ultraGrid1)).BeginInit();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// panelData
			// 
			this.panelData.Size = new System.Drawing.Size(808, 502);
			// 
			// pnlOptions
			// 
			this.pnlOptions.Controls.Add(this.cbxIncludePictures);
			this.pnlOptions.Controls.Add(this.groupBox1);
			this.pnlOptions.Location = new System.Drawing.Point(0, 502);
			this.pnlOptions.Size = new System.Drawing.Size(968, 104);
			// 
			// panelButtons
			// 
			this.panelButtons.Location = new System.Drawing.Point(0, 606);
			this.panelButtons.Size = new System.Drawing.Size(968, 64);
			// 
			// pnlSelected
			// 
			this.pnlSelected.Location = new System.Drawing.Point(0, 462);
			this.pnlSelected.Size = new System.Drawing.Size(808, 40);
			// 
			// pnlMain
			// 
			this.pnlMain.Size = new System.Drawing.Size(968, 502);
			// 
			// pnlTabs
			// 
			this.pnlTabs.Size = new System.Drawing.Size(160, 502);
			// 
			// pnlMonitor
			// 
			this.pnlMonitor.Size = new System.Drawing.Size(968, 64);
			// 
			// ultraGrid1
			// 
			this.ultraGrid1.DisplayLayout.BorderStyle = Infragistics.Win.UIElementBorderStyle.Dotted;
			this.ultraGrid1.DisplayLayout.Override.AllowRowFiltering = Infragistics.Win.DefaultableBoolean.True;
			this.ultraGrid1.DisplayLayout.Override.CellClickAction = Infragistics.Win.UltraWinGrid.CellClickAction.RowSelect;
			this.ultraGrid1.DisplayLayout.Override.RowFilterAction = Infragistics.Win.UltraWinGrid.RowFilterAction.AppearancesOnly;
			this.ultraGrid1.Size = new System.Drawing.Size(808, 462);
			// 
			// btnSelectAll
			// 
			this.btnSelectAll.Location = new System.Drawing.Point(571, 8);
			// 
			// btnDeselectAll
			// 
			this.btnDeselectAll.Location = new System.Drawing.Point(696, 8);
			// 
			// btnMonitorOK
			// 
			this.btnMonitorOK.Location = new System.Drawing.Point(888, 16);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.rdbSingleAsSample);
			this.groupBox1.Controls.Add(this.rdbSingleAsReps);
			this.groupBox1.Location = new System.Drawing.Point(32, 16);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(176, 72);
			this.groupBox1.TabIndex = 3;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Handle Singles";
			// 
			// rdbSingleAsSample
			// 
			this.rdbSingleAsSample.Location = new System.Drawing.Point(16, 24);
			this.rdbSingleAsSample.Name = "rdbSingleAsSample";
			this.rdbSingleAsSample.Size = new System.Drawing.Size(144, 16);
			this.rdbSingleAsSample.TabIndex = 0;
			this.rdbSingleAsSample.TabStop = true;
			this.rdbSingleAsSample.Text = "Singles as Samples";
			this.rdbSingleAsSample.CheckedChanged += new System.EventHandler(this.rdbSingleAsSample_CheckedChanged);
			// 
			// rdbSingleAsReps
			// 
			this.rdbSingleAsReps.Location = new System.Drawing.Point(16, 48);
			this.rdbSingleAsReps.Name = "rdbSingleAsReps";
			this.rdbSingleAsReps.Size = new System.Drawing.Size(144, 16);
			this.rdbSingleAsReps.TabIndex = 0;
			this.rdbSingleAsReps.Text = "Singles as Repeats";
			this.rdbSingleAsReps.CheckedChanged += new System.EventHandler(this.rdbSingleAsReps_CheckedChanged);
			// 
			// cbxIncludePictures
			// 
			this.cbxIncludePictures.AutoSize = true;
			this.cbxIncludePictures.Location = new System.Drawing.Point(242, 41);
			this.cbxIncludePictures.Name = "cbxIncludePictures";
			this.cbxIncludePictures.Size = new System.Drawing.Size(102, 17);
			this.cbxIncludePictures.TabIndex = 4;
			this.cbxIncludePictures.Text = "Include Pictures";
			this.cbxIncludePictures.UseVisualStyleBackColor = true;
			this.cbxIncludePictures.CheckedChanged += new System.EventHandler(this.cbxIncludePictures_CheckedChanged);
			// 
			// BrowserSelectionDlg
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(968, 670);
			this.Name = "BrowserSelectionDlg";
			this.Load += new System.EventHandler(this.BrowserSelectionDlg_Load);
			this.panelData.ResumeLayout(false);
			this.pnlOptions.ResumeLayout(false);
			this.pnlOptions.PerformLayout();
			this.panelButtons.ResumeLayout(false);
			this.pnlSelected.ResumeLayout(false);
			this.pnlMain.ResumeLayout(false);
			this.pnlMonitor.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.ultraGrid1)).EndInit();
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}


		#endregion

        /// <summary>
        /// Runs on both check and uncheck; only the checked side acts. It removes the Type filter
        /// from mColFilterList and from the grid so that rows of every type show again. It then
        /// scrolls to the first visible row and calls FilterChanged.
        /// </summary>
        private void rdbSingleAsSample_CheckedChanged(object sender, EventArgs e)
        {
            if (rdbSingleAsSample.Checked)
            {
                // On an empty grid every step is skipped, including creating mColFilterList.
                if (ultraGrid1.Rows.Count > 0)
                {
                    if (mColFilterList == null) 
                        mColFilterList = new Sherpa.SherpaBSTier.ColFilterList();                        
                    if (mColFilterList != null)
                    {
                        mColFilterList.DeleteFilter("Type");
                    }
                    ColumnFilter cf = ultraGrid1.DisplayLayout.Bands[0].ColumnFilters["Type"];
                    cf.FilterConditions.Clear();

                    if (mIsMonitor && mDataView != null)
                    {
                        InitDataViewFilters();
                    }
                    ultraGrid1.DisplayLayout.RefreshFilters();
                    if (ultraGrid1.Rows != null && ultraGrid1.Rows.VisibleRowCount > 0)
                    {
                        // GetRowAtVisibleIndex(0) returns the first row that passes filtering; its
                        // Index is used to look up the same row in Rows before scrolling.
                        int index = this.ultraGrid1.Rows.GetRowAtVisibleIndex(0).Index;
                        this.ultraGrid1.DisplayLayout.RowScrollRegions[0].ScrollRowIntoView(this.ultraGrid1.Rows[index]);

                    }

                    this.FilterChanged();
                }
            }
        }

        /// <summary>
        /// Builds one filter in two forms: ColFilterList clauses with quoted values, and the grid's
        /// own conditions. Non-XML files keep rows whose Type is Ave; XML files keep rows whose
        /// Type is Average or Statistics. When the params are not FileParams, nothing changes and
        /// FilterChanged is not called.
        /// </summary>
        private void rdbSingleAsReps_CheckedChanged(object sender, EventArgs e)
        {
            if (rdbSingleAsReps.Checked && mDs != null && ultraGrid1.Rows.Count > 0)
            {

                if (mColFilterList == null)
                    mColFilterList = new Sherpa.SherpaBSTier.ColFilterList();

                FileParams fparams = mSmplBrowserParam as FileParams;
                if (fparams != null)
                {
                    if (!fparams.IsXML)
                    {
                        if (mColFilterList != null)
                        {
                            mColFilterList.DeleteFilter("Type");
                            mColFilterList.AddFilter("Type", "And", "=", "'Ave'");
                        }
                        ColumnFilter cf = ultraGrid1.DisplayLayout.Bands[0].ColumnFilters["Type"];
                        cf.FilterConditions.Clear();
                        cf.FilterConditions.Add(FilterComparisionOperator.Equals, "Ave");

                    }
                    else
                    {
                        if (mColFilterList != null)
                        {
                            mColFilterList.DeleteFilter("Type");
                            mColFilterList.AddFilter("Type", "And", "=", "'Average'");
                            mColFilterList.AddFilter("Type", "Or", "=", "'Statistics'");
                        }
                        ColumnFilter cf = ultraGrid1.DisplayLayout.Bands[0].ColumnFilters["Type"];
                        cf.FilterConditions.Clear();
                        cf.FilterConditions.Add(FilterComparisionOperator.Equals, "Average");
                        cf.FilterConditions.Add(FilterComparisionOperator.Equals, "Statistics");
                        // Without Or, the grid would require Type to equal both values at once,
                        // and no row would match.
                        cf.LogicalOperator = FilterLogicalOperator.Or;
                    }

                    if (mIsMonitor && mDataView != null)
                    {
                        InitDataViewFilters();
                    }
                    ultraGrid1.DisplayLayout.RefreshFilters();
                    this.FilterChanged();
                }


            }

        }

        /// <summary>
        /// The radio handlers act only when the grid has rows, so here InitFromBrowserParam runs
        /// after ApplyBrowserData.
        /// </summary>
        private void BrowserSelectionDlg_Load(object sender, EventArgs e)
        {
            this.ApplyBrowserData();
            this.InitFromBrowserParam();
        }

        /// <summary>
        /// Writes straight to the params, so the choice is stored as soon as the box changes, not
        /// only when InitToBrowserParam runs.
        /// </summary>
        private void cbxIncludePictures_CheckedChanged(object sender, EventArgs e)
        {
            this.mSmplBrowserParam.IncludePictures = cbxIncludePictures.Checked;
        }

    }

	#region MonitorBrowserDlg

	public class MonitorBrowserDlg : BrowserSelectionDlg
	{
		private Sherpa.BSTierInterface.IMonitorBrowser mIMonBrowser;
		private System.ComponentModel.Container components;

		public MonitorBrowserDlg() : base()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}
		/// <summary>
		/// This constructor does not call this class's InitializeComponent, so the size and name
		/// set by the base designer code stay in effect. InitMonitorMode(null) puts the base dialog
		/// into monitor mode.
		/// </summary>
		public MonitorBrowserDlg(Sherpa.SherpaBSTier.BSTier bsTier,
								Sherpa.BSTierInterface.ISetupParams smplParam,
								Sherpa.BSTierInterface.IMonitorBrowser iMonBrowser) :
									base(bsTier, smplParam)
		{
			mIMonBrowser = iMonBrowser;
			this.InitMonitorMode(null);
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}
		/// <summary>
		/// The base writes the params first. Only after an OK close, and only when a monitor
		/// callback exists, is DataSetRef passed to MonitorSaveBrParams, so a cancel sends nothing
		/// to the monitor.
		/// </summary>
		protected override void InitToBrowserParam()
		{
			base.InitToBrowserParam();
		if (this.DialogResult == DialogResult.OK && mIMonBrowser != null)
				mIMonBrowser.MonitorSaveBrParams(this.DataSetRef);
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// MonitorBrowserDlg
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(768, 478);
			this.Name = "MonitorBrowserDlg";
			this.Text = "MonitorBrowserDlg";

		}
		#endregion
	}
	#endregion
}
