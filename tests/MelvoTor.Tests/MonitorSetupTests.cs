/*
 * Plays the user of BSTMonitor.SetupMonitorQuery with a Windows Forms timer whose tick handler
 * looks at the visible dialog in front. A window titled "Select…" is answered with a file name,
 * and the monitor browser is read, changed and cancelled. SetupMonitorQuery blocks while its modal
 * dialogs pump messages, and that is what lets the ticks run during the call. The values captured
 * in the tick are asserted only after the call returns, together with the query objects read
 * before and after setup.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MelvoTor.Data;
using Topos.TPDBConnection;
using Xunit;

namespace MelvoTor.Tests
{
    /// <summary>The monitor's own query setup: its file chooser, then its monitor browser, as a user answers them.</summary>
    public class MonitorSetupTests
    {
        /// <summary>
        /// Yields every descendant depth-first, each child before its own children, so controls
        /// inside panels or group boxes are reached; the parent itself is not yielded.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
                foreach (Control control in new[] { child }.Concat(All(child)))
                    yield return control;
        }

        /// <summary>Types the file name into the file chooser and presses Open.</summary>
        private static void Choose(Form chooser, string fileName)
        {
            // The file-name box is taken as the first combo box with empty text; First throws when
            // none matches, and that would surface inside the timer tick.
            All(chooser).OfType<ComboBox>().First(box => box.Text == "").Text = fileName;
            All(chooser).OfType<Button>().First(button => button.Text == "Open").PerformClick();
        }

        [Fact]
        public void CancellingTheMonitorBrowserRestoresTheQueryItWasOpenedWith()
        {
            using (TempDir dir = new TempDir())
            {
                TextResultFiles.Write(dir.File("a.txt"), "A");
                BSTMonitor monitor = new BSTMonitor();
                monitor.Connect(new DBConFile { Path = dir.Path, FileExtension = "txt" });
                MonitorBrowserParam before = (MonitorBrowserParam)monitor.SetupParams;
                // These stay null if the browser never appears, so the asserts fail instead of
                // passing on default values.
                bool? picturesShown = null;
                string labels = null;
                // A System.Windows.Forms.Timer raises Tick on the UI thread from the message loop,
                // so the handler can touch the dialogs directly.
                Timer user = new Timer { Interval = 300 };
                user.Tick += delegate
                {
                    // The last visible form in Application.OpenForms is taken as the dialog in
                    // front; when none is showing yet the tick does nothing.
                    Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                    MonitorBrowserDlg browser = top as MonitorBrowserDlg;
                    if (browser == null && top != null && top.Text.StartsWith("Select"))
                        Choose(top, "a.txt");
                    else if (browser != null)
                    {
                        // Stopped first so that no later tick acts on the browser while it closes.
                        user.Stop();
                        picturesShown = BrowserDialogTests.Field<CheckBox>(browser, "cbxIncludePictures").Visible;
                        labels = BrowserDialogTests.Field<RadioButton>(browser, "rdbSingleAsSample").Text + ", "
                            + BrowserDialogTests.Field<RadioButton>(browser, "rdbSingleAsReps").Text;
                        // Changed just before Cancel, so the SingleType assert below shows that
                        // the change was dropped.
                        BrowserDialogTests.Field<RadioButton>(browser, "rdbSingleAsReps").Checked = true;
                        BrowserDialogTests.Field<Button>(browser, "btnCancel").PerformClick();
                    }
                };
                user.Start();
                // Returns only once the dialogs have closed; false because the browser was
                // cancelled.
                bool confirmed = monitor.SetupMonitorQuery();
                user.Dispose();

                Assert.False(confirmed);
                Assert.False(picturesShown);
                Assert.Equal("Singles as Samples, Singles as Repeats", labels);
                Assert.Equal("Type = 'Ave'", before.FilterList.BuildDataViewFilters());
                MonitorBrowserParam after = (MonitorBrowserParam)monitor.SetupParams;
                // After cancelling, SetupParams is a different object from before, with the
                // default single type and no filters, while before keeps its filter.
                Assert.NotSame(before, after);
                Assert.Equal(SampleBrowserParam.SingleTypeEnum.SingleAsSample, after.SingleType);
                Assert.Equal(0, after.FilterList.Count);
            }
        }
    }
}
