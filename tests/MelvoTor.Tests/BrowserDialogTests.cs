/*
 * Drives the add-in's sample and monitor browser dialogs as a user would and checks what they
 * write back. Each dialog is shown non-modally, and its private controls are reached by field name
 * through Field. Click and Check change those controls, then pump the message queue so handlers
 * have run before the asserts. The grid's filtered-out rows, the dialog's ColFilterList and the
 * parameters the dialog fills are then compared with the expected choice.
 */
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using MelvoTor.Data;
using Sherpa.SherpaBSTier;
using Xunit;

namespace MelvoTor.Tests
{
    /// <summary>The add-in's sample and monitor browsers, shown under Xvfb.</summary>
    public class BrowserDialogTests
    {
        /// <summary>
        /// Walks up from the runtime type because Type.GetField does not return private fields
        /// declared on a base type. A field of another type fails the cast with
        /// InvalidCastException.
        /// </summary>
        internal static T Field<T>(object owner, string name)
        {
            for (System.Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                    return (T)field.GetValue(owner);
            }
            // No type in the chain declares the name, as after a control is renamed.
            throw new System.MissingFieldException(name);
        }

        private static void Click(Form dlg, string button)
        {
            Field<Button>(dlg, button).PerformClick();
            // DoEvents lets the click's handlers and any messages they post run before the caller
            // asserts.
            Application.DoEvents();
        }

        private static void Check(Form dlg, string radio)
        {
            // Setting Checked raises CheckedChanged as a user's click would, and DoEvents then
            // runs what that queued.
            Field<RadioButton>(dlg, radio).Checked = true;
            Application.DoEvents();
        }

        private static string[] FilteredOutTypes(Form dlg)
        {
            UltraGrid grid = Field<UltraGrid>(dlg, "ultraGrid1");
            // Rows are read by index, and each row's bound DataRowView gives its Type. Each type
            // is listed once, so the result names the kinds of row hidden, not how many.
            return Enumerable.Range(0, grid.Rows.Count).Select(i => grid.Rows[i])
                .Where(r => r.IsFilteredOut).Select(r => (string)((DataRowView)r.ListObject)["Type"]).Distinct().ToArray();
        }

        /// <summary>Makes the browser as BSTSamplesFile.InvokeBSTierSetup does once files are chosen.</summary>
        private static BrowserSelectionDlg Open(BSTier bsTier)
        {
            FileParams fileParams = (FileParams)bsTier.SetupParams;
            BrowserSelectionDlg dlg = new BrowserSelectionDlg(bsTier, fileParams);
            if (fileParams.IsXML)
                dlg.ManualSelectKey = "SamplesID";
            // Show is used rather than ShowDialog, which would block the test until the dialog
            // closed.
            dlg.Show();
            Application.DoEvents();
            return dlg;
        }

        [Fact]
        public void XmlBrowserFiltersAveragesAndWritesTheChoiceToTheParams()
        {
            using (TempDir dir = new TempDir())
            {
                XmlResultFiles.WriteV3(dir.File("a.xml"), "A", 1);
                XmlResultFiles.WriteV3(dir.File("b.xml"), "B", 2);
                BSTier bsTier = SamplesFileTests.Connect("Samples File", dir.Path, "xml", dir.File("a.xml"), dir.File("b.xml"));
                FileParams fileParams = (FileParams)bsTier.SetupParams;
                using (BrowserSelectionDlg dlg = Open(bsTier))
                {
                    // For XML files the radio texts speak of Averages and the pictures box is
                    // shown; the text-file test expects other text and a hidden box.
                    Assert.Equal("Singles and Averages", Field<RadioButton>(dlg, "rdbSingleAsSample").Text);
                    Assert.Equal("Averages", Field<RadioButton>(dlg, "rdbSingleAsReps").Text);
                    Assert.True(Field<CheckBox>(dlg, "cbxIncludePictures").Visible);
                    Assert.Equal(2, Field<UltraGrid>(dlg, "ultraGrid1").Rows.Count);

                    Check(dlg, "rdbSingleAsReps");
                    Assert.Equal(new[] { "Single" }, FilteredOutTypes(dlg));
                    // Choosing averages hides the single rows and leaves a filter that keeps both
                    // Average and Statistics rows.
                    Assert.Equal("Type = 'Average' Or Type = 'Statistics'", Field<ColFilterList>(dlg, "mColFilterList").BuildDataViewFilters());

                    Check(dlg, "rdbSingleAsSample");
                    Assert.Empty(FilteredOutTypes(dlg));
                    // Going back to singles removes every condition rather than adding one.
                    Assert.Equal(0, Field<ColFilterList>(dlg, "mColFilterList").Count);

                    Check(dlg, "rdbSingleAsReps");
                    Field<CheckBox>(dlg, "cbxIncludePictures").Checked = true;
                    // With singles filtered out, select all is expected to pick only the remaining
                    // row, whose sample ID is 2.
                    Click(dlg, "btnSelectAll");
                    Click(dlg, "btnOK");
                    Assert.True(dlg.GetStatus());
                }
                Assert.Equal(SampleBrowserParam.SingleTypeEnum.SingleAsRepeat, fileParams.SingleType);
                Assert.True(fileParams.IncludePictures);
                Assert.Equal(new object[] { 2 }, fileParams.SampleIDs.ToArray());
            }
        }

        [Fact]
        public void TextBrowserHidesPicturesAndFiltersAve()
        {
            using (TempDir dir = new TempDir())
            {
                TextResultFiles.Write(dir.File("a.txt"), "A");
                BSTier bsTier = SamplesFileTests.Connect("Samples File", dir.Path, "txt", dir.File("a.txt"));
                FileParams fileParams = (FileParams)bsTier.SetupParams;
                using (BrowserSelectionDlg dlg = Open(bsTier))
                {
                    Assert.Equal("Singles as Samples", Field<RadioButton>(dlg, "rdbSingleAsSample").Text);
                    Assert.False(Field<CheckBox>(dlg, "cbxIncludePictures").Visible);

                    Check(dlg, "rdbSingleAsReps");
                    Assert.Equal(new[] { "Single" }, FilteredOutTypes(dlg));
                    // Text files mark averages as Ave, so the filter has one condition.
                    Assert.Equal("Type = 'Ave'", Field<ColFilterList>(dlg, "mColFilterList").BuildDataViewFilters());
                    Click(dlg, "btnSelectAll");
                    Click(dlg, "btnOK");
                }
                // After select all, the one text file is expected to yield sample ID 4.
                Assert.Equal(new object[] { 4 }, fileParams.SampleIDs.ToArray());
            }
        }

        [Fact]
        public void MonitorBrowserHandsItsParamsToTheMonitorAndDropsAnEmptyFilterList()
        {
            using (TempDir dir = new TempDir())
            {
                TextResultFiles.Write(dir.File("a.txt"), "A");
                BSTMonitor monitor = (BSTMonitor)SamplesFileTests.Connect("Monitor", dir.Path, "txt", dir.File("a.txt"));
                MonitorBrowserParam query = (MonitorBrowserParam)monitor.SetupParams;
                // The same query goes through two dialogs: the first keeps singles, the second
                // chooses averages.
                foreach (bool chooseAverages in new[] { false, true })
                {
                    ColFilterList filters = query.FilterList;
                    using (MonitorBrowserDlg dlg = new MonitorBrowserDlg(monitor, query, monitor))
                    {
                        // The list is taken from the query before the dialog opens, so its
                        // identity afterwards shows whether the dialog kept it.
                        dlg.FilterList = filters;
                        dlg.Show();
                        Application.DoEvents();
                        Assert.True(Field<Panel>(dlg, "pnlMonitor").Visible);
                        if (chooseAverages)
                            Check(dlg, "rdbSingleAsReps");
                        Click(dlg, "btnMonitorOK");
                    }
                    if (chooseAverages)
                        Assert.Same(filters, query.FilterList);
                    else
                        Assert.NotSame(filters, query.FilterList);
                }
                // The second dialog's choices are what remain on the query.
                Assert.Equal("Type = 'Ave'", query.FilterList.BuildDataViewFilters());
                Assert.Equal(SampleBrowserParam.SingleTypeEnum.SingleAsRepeat, query.SingleType);
            }
        }
    }
}
