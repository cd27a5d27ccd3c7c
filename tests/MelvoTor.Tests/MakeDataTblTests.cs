using System;
using System.Data;
using LocalTPDataTier;
using Topos.TPDataTier;
using Xunit;

namespace MelvoTor.Tests
{
    public class MakeDataTblTests
    {
        // Sequential access fills fields in the order they were added, whatever the table's column
        // order (SampleFile reuses a Samples table this way); text is converted to the column's type.
        [Fact]
        public void SequentialAccessFillsFieldsInTheOrderAdded()
        {
            var tbl = new DataTable();
            tbl.Columns.Add("Result", typeof(double));
            var make = new MakeDataTbl(tbl);
            make.AddCol("Name", "System.String", true);
            make.AddCol("Q", "System.String", true);
            make.AddCol("Result", "System.Double", true);

            make.NewRecord();
            make.AddData("Fe");
            make.SkipCol();
            make.AddData("1.5");
            Assert.Throws<DataTierException>(() => make.AddData("past the last field"));
            make.NewRecordEnd();

            make.NewRecord();          // starts again at the first field
            make.AddData("Cu");
            make.NewRecordEnd();

            make.NewRecord();          // nothing written: dropped
            make.NewRecordEnd();

            Assert.Equal(new[] { "Result", "Name", "Q" }, new[] { tbl.Columns[0].ColumnName, tbl.Columns[1].ColumnName, tbl.Columns[2].ColumnName });
            Assert.Equal(2, tbl.Rows.Count);
            Assert.Equal(new object[] { 1.5, "Fe", DBNull.Value }, tbl.Rows[0].ItemArray);
            Assert.Equal(new object[] { DBNull.Value, "Cu", DBNull.Value }, tbl.Rows[1].ItemArray);
            Assert.Throws<DataTierException>(() => make.FindAddCol("Name", "System.String", true));
        }

        // Random access finds fields by name; FindAddCol trims the name and turns inner spaces to
        // underscores, and finds the same field again by either spelling.
        [Fact]
        public void RandomAccessFindsFieldsByCleanedName()
        {
            var tbl = new DataTable();
            var make = new MakeDataTbl(tbl, true);
            DBField id = make.FindAddCol(" Sample ID ", "System.Int32", true);
            make.AddCol("Name", "System.String", true);
            make.AddCol("Name", "System.String", true);

            Assert.Equal("Sample_ID", tbl.Columns[id.GetOrdinal].ColumnName);
            Assert.Same(id, make.FindAddCol("Sample ID", "System.Int32", true));
            Assert.Same(id, make.FindAddCol("Sample_ID", "System.Int32", true));
            Assert.Equal(2, tbl.Columns.Count);
            Assert.True(make.FindField("Name"));
            Assert.False(make.FindField("Sample ID"));

            make.NewRecord();
            make.AddData("Name", "S1");
            make.AddData(id, "7");
            Assert.Throws<DataTierException>(() => make.AddData("Grade", "G1"));
            make.NewRecordEnd();

            Assert.Equal(1, tbl.Rows.Count);
            Assert.Equal(7, tbl.Rows[0]["Sample_ID"]);
            Assert.Equal("S1", tbl.Rows[0]["Name"]);
        }
    }
}
