/*
 * Drives MainForm from tests by filling its controls, clicking buttons and pumping messages. A
 * scan runs on `scan_thread`, so every test waits for that thread with `WaitScan` before reading
 * the report list or the status label. Message boxes are caught and closed by `CloseBox`, which
 * returns their text for assertions. Tests run one at a time because `CloseBox` closes whatever
 * box it finds in `Application.OpenForms`.
 */
using System;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// This is the standard antivirus test string; the scan test expects it reported as
        /// EICAR-Test-File with risk 3.
        /// </summary>
        internal const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        /// <summary>
        /// Searches nested controls too; if no control has the name, indexing `[0]` throws.
        /// </summary>
        internal static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// Builds a fresh temp tree with three files, so a scan should count 3 files and 2 hits:
        /// the EICAR file under a non-ASCII name, and a marker file in a subfolder.
        /// </summary>
        internal static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "clean.txt"), "nothing here");
            File.WriteAllText(Path.Combine(dir, "病毒.com"), Eicar);
            File.WriteAllText(Path.Combine(dir, "sub", "odd.bin"), "xx WSCAN-SUSPICIOUS-TEST-FILE xx");
            return dir;
        }

        /// <summary>Pumps the window until the scan thread ends, as the program's message loop would.</summary>
        internal static void WaitScan(MainForm form)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            // `Join(10)` blocks for at most 10 ms per pass, so messages keep being handled while
            // the deadline of 10 s holds.
            while (!form.scan_thread.Join(10) && DateTime.Now < end)
                Application.DoEvents();
            // One more pass applies anything the thread queued for the window just before it
            // ended.
            Application.DoEvents();
            Assert.False(form.scan_thread.IsAlive);
        }

        internal static void StartScan(MainForm form, string dir)
        {
            Find<TextBox>(form, "txtFolder").Text = dir;
            // `PerformClick` acts only on a visible, enabled button, which is why the tests call
            // `Show` first.
            Find<Button>(form, "btnScan").PerformClick();
        }

        private static string Row(ListViewItem item)
        {
            // Yields the first five columns joined by '|', for example
            // "path|3|EICAR-Test-File|68|yyyy-MM-dd"; a row with fewer columns throws.
            return string.Join("|", new[] { 0, 1, 2, 3, 4 }.Select(i => item.SubItems[i].Text));
        }

        /// <summary>
        /// Runs the action and closes the first message box that opens, on any thread; returns its
        /// text, or null when none opened within the wait.
        /// </summary>
        internal static string CloseBox(Action action, int wait_ms = 10000)
        {
            string text = null;
            // A Windows Forms timer ticks only while this thread pumps messages, in the wait loop
            // below or in a modal loop the action enters.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                // By index: the box's own thread adds it to OpenForms while this runs.
                for (int i = 0; i < Application.OpenForms.Count; i++)
                {
                    Form box = Application.OpenForms[i];
                    // Only the first box's text is kept; it is matched by type name because the
                    // type itself is not reachable here.
                    if (text == null && box.GetType().Name == "MessageBoxForm")
                    {
                        // Reads the box's private text field by reflection; if the field is
                        // absent, this throws.
                        text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                        // Closing goes through `BeginInvoke` so it runs on the thread that owns
                        // the box.
                        box.BeginInvoke(new MethodInvoker(box.Close));
                    }
                }
            };
            timer.Start();
            // The timer already runs, so a box shown modally on this thread during the action is
            // still closed.
            action();
            DateTime end = DateTime.Now.AddMilliseconds(wait_ms);
            while (text == null && DateTime.Now < end)
                Application.DoEvents();
            // Disposing stops the timer, so later boxes stay open.
            timer.Dispose();
            return text;
        }

        [Fact]
        public void ScanListsHitsWithRiskThreeInRed()
        {
            string dir = NewFolder();
            using (MainForm form = new MainForm())
            {
                form.Show();
                StartScan(form, dir);
                WaitScan(form);
                ListView report = Find<ListView>(form, "lvReport");
                // The date column holds the file's last write date; both test files are written in
                // the same run, so one date serves both rows.
                string date = "|" + File.GetLastWriteTime(dir + "/病毒.com").ToString("yyyy-MM-dd");
                // Paths use '/' after the folder, and the top-level hit comes before the subfolder
                // one.
                Assert.Equal(new[] { dir + "/病毒.com|3|EICAR-Test-File|68" + date, dir + "/sub/odd.bin|2|Suspicious.Test-File|32" + date },
                    report.Items.Cast<ListViewItem>().Select(Row));
                Assert.Equal(Color.Red, report.Items[0].SubItems[2].ForeColor);
                Assert.NotEqual(Color.Red, report.Items[1].SubItems[2].ForeColor);
                Assert.Equal("扫描统计：扫描文件 3     可疑文件 2", Find<Label>(form, "lblStatus").Text);
            }
        }

        [Fact]
        public void StopEndsTheScanWithoutMessage()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            // 3000 files keep the scan busy long enough for Stop to land before it finishes.
            for (int i = 0; i < 3000; i++)
                File.WriteAllText(Path.Combine(dir, i + ".txt"), "clean");
            using (MainForm form = new MainForm())
            {
                form.Show();
                Label status = Find<Label>(form, "lblStatus");
                string box = CloseBox(delegate
                {
                    StartScan(form, dir);
                    Find<Button>(form, "btnStop").PerformClick();
                    WaitScan(form);
                }, 1000);
                Assert.Null(box);
                // The label puts spaces after the count, so this only rejects a full count of
                // 3000.
                Assert.DoesNotContain("扫描文件 3000 ", status.Text);
            }
        }

        [Fact]
        public void MissingFolderShowsScanError()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                string box = CloseBox(delegate
                {
                    StartScan(form, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
                });
                Assert.StartsWith("扫描出错: ", box);
                // Waiting here ensures the scan thread has ended before the form is disposed.
                WaitScan(form);
            }
        }
    }
}
