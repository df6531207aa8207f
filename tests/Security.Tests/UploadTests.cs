/*
 * Tests sample upload by mail against a local SMTP server script, which saves received messages
 * into a folder. After a scan, the first report row is selected and the upload button is clicked
 * twice. With a wrong password, the message box text is expected to start with "535 " and no mail
 * is saved. With the right password, the saved mail's attachment is decoded as a zip that must
 * hold only the detected file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Security.Tests
{
    public class UploadTests
    {
        /// <summary>Runs the upload button against the SMTP stand-in, whose account has the given password.</summary>
        private static string Upload(Button upload, string password, string folder)
        {
            string server = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/smtp/smtp_server.py"));
            // The arguments are port 2525, account "scanner", the password, and the folder where
            // received mails are written.
            ProcessStartInfo start = new ProcessStartInfo("/usr/bin/python3", server + " 2525 scanner " + password + " " + folder);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process smtp = Process.Start(start))
            {
                // Trusts only the stand-in's own certificate.
                string cert = new X509Certificate(smtp.StandardOutput.ReadLine().Split(' ')[4]).GetCertHashString();
                // This callback is process-wide and stays set after the test.
                ServicePointManager.ServerCertificateValidationCallback = (s, c, chain, errors) => c.GetCertHashString() == cert;
                try
                {
                    return ScanTests.CloseBox(upload.PerformClick);
                }
                finally
                {
                    // The server is always stopped, even if `CloseBox` throws.
                    smtp.Kill();
                    smtp.WaitForExit();
                }
            }
        }

        [Fact]
        public void UploadMailsTheZippedSample()
        {
            string dir = ScanTests.NewFolder();
            string folder = Path.Combine(dir, "mails");
            Directory.CreateDirectory(folder);
            using (MainForm form = new MainForm())
            {
                form.Show();
                ScanTests.StartScan(form, dir);
                ScanTests.WaitScan(form);
                // Row 0 is the EICAR hit, as the scan test shows.
                ScanTests.Find<ListView>(form, "lvReport").Items[0].Selected = true;
                Button upload = ScanTests.Find<Button>(form, "btnUpload");

                Assert.StartsWith("535 ", Upload(upload, "other", folder));
                Assert.Empty(Directory.GetFiles(folder));

                Assert.Equal("样本上传成功", Upload(upload, "secret", folder));
                string mail = File.ReadAllText(Directory.GetFiles(folder)[0]);
                Assert.Contains("From: scanner@localhost", mail);
                Assert.Contains("To: samples@localhost", mail);
                // Captures the base64 body that follows the attachment header's blank line.
                Match attachment = Regex.Match(mail, "content-disposition: attachment.*\r?\n\r?\n([A-Za-z0-9+/=\r\n]+)", RegexOptions.IgnoreCase);
                // The zip must contain one entry with the original file's name and exact content.
                using (ZipFile zip = new ZipFile(new MemoryStream(Convert.FromBase64String(attachment.Groups[1].Value))))
                {
                    Assert.Equal(1, zip.Count);
                    Assert.Equal("病毒.com", zip[0].Name);
                    Assert.Equal(ScanTests.Eicar, new StreamReader(zip.GetInputStream(zip[0])).ReadToEnd());
                }
            }
        }
    }
}
