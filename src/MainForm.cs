using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ZipOneCode.ZipProvider;

namespace Security
{
    /// <summary>
    /// The main window: a folder to scan, scan and stop buttons, the report of hits and the status
    /// line that Scanner.ScanBegin fills. A selected hit can be uploaded as a sample.
    /// </summary>
    public class MainForm : Form
    {
        private TextBox txtFolder = new TextBox();
        private Button btnScan    = new Button();
        private Button btnStop    = new Button();
        private Button btnUpload  = new Button();
        private ListView lvReport = new ListView();
        private Label lblStatus   = new StatusLabel();

        internal Thread scan_thread = null;
        private int file_cnt = 0;
        private int hit_cnt  = 0;

        public MainForm()
        {
            Text = "Security";
            ClientSize = new Size(760, 480);

            txtFolder.Name = "txtFolder";
            txtFolder.SetBounds(12, 12, 424, 23);
            txtFolder.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            btnScan.Name = "btnScan";
            btnScan.Text = "扫描";
            btnScan.SetBounds(448, 11, 70, 25);
            btnScan.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnScan.Click += new EventHandler(btnScan_Click);
            btnStop.Name = "btnStop";
            btnStop.Text = "停止";
            btnStop.SetBounds(524, 11, 70, 25);
            btnStop.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnStop.Click += new EventHandler(btnStop_Click);
            btnUpload.Name = "btnUpload";
            btnUpload.Text = "上传样本";
            btnUpload.SetBounds(600, 11, 90, 25);
            btnUpload.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnUpload.Click += new EventHandler(btnUpload_Click);

            // 列的顺序与 AddtoReport 填写的顺序一致
            lvReport.Name = "lvReport";
            lvReport.View = View.Details;
            lvReport.FullRowSelect = true;
            lvReport.SetBounds(12, 44, 736, 396);
            lvReport.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lvReport.Columns.Add("文件", 330);
            lvReport.Columns.Add("风险等级", 70);
            lvReport.Columns.Add("病毒名称", 150);
            lvReport.Columns.Add("大小", 80);
            lvReport.Columns.Add("修改日期", 90);

            lblStatus.Name = "lblStatus";
            lblStatus.SetBounds(12, 448, 736, 23);
            lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            Controls.AddRange(new Control[] { txtFolder, btnScan, btnStop, btnUpload, lvReport, lblStatus });
        }

        private void btnScan_Click(object sender, EventArgs e)
        {
            string dir_path = txtFolder.Text;
            // 每次扫描新建引擎，计数从 0 开始
            IntPtr engine = Scanner.Scanner.ws_create_engine();
            file_cnt = 0;
            hit_cnt  = 0;
            lvReport.Items.Clear();
            // Mono's WinForms is not thread-safe: the report is redrawn when the scan thread ends.
            lvReport.BeginUpdate();
            scan_thread = new Thread(delegate()
            {
                try
                {
                    Scanner.Scanner.ScanBegin(engine, dir_path, ref file_cnt, ref hit_cnt, lvReport, lblStatus);
                }
                finally
                {
                    // 扫描结束或被停止，都释放引擎
                    Scanner.Scanner.ws_free_engine(engine);
                    BeginInvoke(new MethodInvoker(lvReport.EndUpdate));
                }
            });
            scan_thread.IsBackground = true;
            scan_thread.Start();
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            if (scan_thread != null && scan_thread.IsAlive)
            {
                scan_thread.Abort();
            }
        }

        /// <summary>
        /// The status line, written by ScanBegin from the scan thread: Mono crashes on such writes
        /// while the label is drawn, so they are handed on to the window's thread.
        /// </summary>
        private class StatusLabel : Label
        {
            public override string Text
            {
                get { return base.Text; }
                set
                {
                    if (InvokeRequired)
                        BeginInvoke(new MethodInvoker(delegate { base.Text = value; }));
                    else
                        base.Text = value;
                }
            }
        }

        /// <summary>
        /// Packs the selected hit's file into a temporary zip and mails it to the sample mailbox
        /// named in the settings.
        /// </summary>
        private void btnUpload_Click(object sender, EventArgs e)
        {
            if (lvReport.SelectedItems.Count == 0)
            {
                return;
            }
            ListViewItem item = lvReport.SelectedItems[0];
            string file_name  = Path.GetFileName(item.Text);
            string zip_file   = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            // 样本压缩后再发送，以免被邮件过滤
            ZipHelper.CreateZip(item.Text, zip_file);

            NameValueCollection settings = ConfigurationManager.AppSettings;
            Mail.Mail.SendMail(zip_file, settings["SampleSender"], settings["SampleReceiver"],
                "样本上传：" + file_name, "病毒名称：" + item.SubItems[2].Text + "\r\n风险等级：" + item.SubItems[1].Text,
                settings["SampleUser"], settings["SamplePassword"]);
        }
    }
}
