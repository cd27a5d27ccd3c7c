// Stand-in for the Infragistics WinForms grid (UltraGrid), which cannot be had here: a grid that
// shows its bound table in a DataGridView, with the layout, column filters and rows that the add-in
// uses. Column filters really apply to the bound rows; with RowFilterAction.AppearancesOnly a row
// that fails them stays on screen, greyed, and cannot stay selected.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace Infragistics.Win
{
    public enum UIElementBorderStyle { Default, Dotted }

    public enum DefaultableBoolean { Default, True, False }
}

namespace Infragistics.Win.UltraWinGrid
{
    public enum CellClickAction { Default, RowSelect }

    /// <summary>
    /// Only AppearancesOnly exists here, and the Override's RowFilterAction is never read, so rows
    /// that fail a filter are always greyed and left in place. The Infragistics grid also offers
    /// actions that hide or disable such rows.
    /// </summary>
    public enum RowFilterAction { AppearancesOnly }

    public enum FilterComparisionOperator { Equals }

    public enum FilterLogicalOperator { And, Or }

    public class UltraGrid : Control, ISupportInitialize
    {
        private readonly DataGridView mView = new DataGridView();

        public UltraGrid()
        {
            mView.Dock = DockStyle.Fill;
            mView.ReadOnly = true;
            mView.AllowUserToAddRows = false;
            mView.AllowUserToDeleteRows = false;
            mView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            mView.MultiSelect = true;
            mView.BindingContext = new BindingContext();
            Controls.Add(mView);
            DisplayLayout = new UltraGridLayout(this);
            Rows = new RowsCollection(mView);
        }

        public UltraGridLayout DisplayLayout { get; private set; }

        public RowsCollection Rows { get; private set; }

        /// <summary>The table shown; its rows are filtered again when it is set.</summary>
        public object DataSource
        {
            get { return mView.DataSource; }
            set
            {
                mView.DataSource = value;
                mView.ClearSelection();
                DisplayLayout.RefreshFilters();
            }
        }

        internal DataGridView View
        {
            get { return mView; }
        }

        public void BeginInit() { mView.SuspendLayout(); }

        public void EndInit() { mView.ResumeLayout(); }
    }

    public class UltraGridLayout
    {
        private readonly UltraGrid mGrid;

        internal UltraGridLayout(UltraGrid grid)
        {
            mGrid = grid;
            Override = new UltraGridOverride();
            Bands = new BandsCollection();
            RowScrollRegions = new RowScrollRegionsCollection(grid);
        }

        public UIElementBorderStyle BorderStyle { get; set; }

        public UltraGridOverride Override { get; private set; }

        public BandsCollection Bands { get; private set; }

        public RowScrollRegionsCollection RowScrollRegions { get; private set; }

        /// <summary>Applies the column filters of the band to every bound row.</summary>
        public void RefreshFilters()
        {
            foreach (DataGridViewRow viewRow in mGrid.View.Rows)
            {
                DataRowView item = viewRow.DataBoundItem as DataRowView;
                bool passes = true;
                foreach (KeyValuePair<string, ColumnFilter> filter in Bands[0].ColumnFilters.Filters)
                {
                    if (filter.Value.FilterConditions.Count == 0)
                        continue;
                    object value = item != null && item.Row.Table.Columns.Contains(filter.Key) ? item[filter.Key] : null;
                    passes &= filter.Value.Matches(value);
                }
                viewRow.Tag = passes ? null : (object)true;
                viewRow.DefaultCellStyle.ForeColor = passes ? Color.Empty : Color.Gray;
                viewRow.DefaultCellStyle.BackColor = passes ? Color.Empty : Color.Gainsboro;
                if (!passes)
                    viewRow.Selected = false;
            }
        }
    }

    public class UltraGridOverride
    {
        public DefaultableBoolean AllowRowFiltering { get; set; }
        public CellClickAction CellClickAction { get; set; }
        public RowFilterAction RowFilterAction { get; set; }
    }

    /// <summary>The grid shows one band: the bound table.</summary>
    public class BandsCollection
    {
        private readonly UltraGridBand mBand = new UltraGridBand();

        /// <summary>
        /// Only band 0 exists, and any other index throws ArgumentOutOfRangeException. The
        /// Infragistics grid gives a band for each level of related data.
        /// </summary>
        public UltraGridBand this[int index]
        {
            get
            {
                if (index != 0)
                    throw new ArgumentOutOfRangeException("index");
                return mBand;
            }
        }
    }

    public class UltraGridBand
    {
        public UltraGridBand()
        {
            ColumnFilters = new ColumnFiltersCollection();
        }

        public ColumnFiltersCollection ColumnFilters { get; private set; }
    }

    public class ColumnFiltersCollection
    {
        internal readonly Dictionary<string, ColumnFilter> Filters = new Dictionary<string, ColumnFilter>();

        public ColumnFilter this[string column]
        {
            get
            {
                ColumnFilter filter;
                if (!Filters.TryGetValue(column, out filter))
                    Filters[column] = filter = new ColumnFilter();
                return filter;
            }
        }
    }

    public class ColumnFilter
    {
        public ColumnFilter()
        {
            FilterConditions = new FilterConditionsCollection();
            LogicalOperator = FilterLogicalOperator.And;
        }

        public FilterConditionsCollection FilterConditions { get; private set; }

        public FilterLogicalOperator LogicalOperator { get; set; }

        internal bool Matches(object value)
        {
            bool any = false, all = true;
            foreach (object compareValue in FilterConditions.Values)
            {
                bool match = value != null && value != DBNull.Value && Convert.ToString(value) == Convert.ToString(compareValue);
                any |= match;
                all &= match;
            }
            return LogicalOperator == FilterLogicalOperator.Or ? any : all;
        }
    }

    public class FilterConditionsCollection
    {
        internal readonly List<object> Values = new List<object>();

        public int Count
        {
            get { return Values.Count; }
        }

        public void Clear()
        {
            Values.Clear();
        }

        /// <summary>Adds a condition; Equals is the only operator.</summary>
        public void Add(FilterComparisionOperator op, object compareValue)
        {
            // The operator is ignored, and every condition tests equality of string forms. The
            // Infragistics grid applies the comparison the operator names.
            Values.Add(compareValue);
        }
    }

    public class RowScrollRegionsCollection
    {
        private readonly RowScrollRegion mRegion;

        internal RowScrollRegionsCollection(UltraGrid grid)
        {
            mRegion = new RowScrollRegion(grid);
        }

        public RowScrollRegion this[int index]
        {
            // The index is ignored and the one region is always returned. The Infragistics grid
            // returns the region at that index.
            get { return mRegion; }
        }
    }

    public class RowScrollRegion
    {
        private readonly UltraGrid mGrid;

        internal RowScrollRegion(UltraGrid grid)
        {
            mGrid = grid;
        }

        public void ScrollRowIntoView(UltraGridRow row)
        {
            if (mGrid.View.IsHandleCreated && row.Index < mGrid.View.Rows.Count)
                mGrid.View.FirstDisplayedScrollingRowIndex = row.Index;
        }
    }

    public class RowsCollection
    {
        private readonly DataGridView mView;

        internal RowsCollection(DataGridView view)
        {
            mView = view;
        }

        public int Count
        {
            get { return mView.Rows.Count; }
        }

        /// <summary>Filtered rows stay on screen (AppearancesOnly), so every row is visible.</summary>
        public int VisibleRowCount
        {
            get { return mView.Rows.Count; }
        }

        public UltraGridRow GetRowAtVisibleIndex(int index)
        {
            return this[index];
        }

        public UltraGridRow this[int index]
        {
            get { return new UltraGridRow(mView.Rows[index]); }
        }
    }

    public class UltraGridRow
    {
        private readonly DataGridViewRow mRow;

        internal UltraGridRow(DataGridViewRow row)
        {
            mRow = row;
        }

        public int Index
        {
            get { return mRow.Index; }
        }

        /// <summary>The bound DataRowView.</summary>
        public object ListObject
        {
            get { return mRow.DataBoundItem; }
        }

        public bool Selected
        {
            get { return mRow.Selected; }
            set { mRow.Selected = value && !IsFilteredOut; }
        }

        public bool IsFilteredOut
        {
            get { return mRow.Tag != null; }
        }
    }
}
