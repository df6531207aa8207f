/*
 * Emails one file as an attachment through an SMTP server whose host and port come from app
 * settings, signing in with the given user name and password. The outcome is shown in a message
 * box rather than returned.
 */
using System;
using System.Windows.Forms;

using System.IO;

namespace Mail
{
    class Mail
    {
        public static void SendMail(string file, string sendemail, string receiveemail, string subject, string body, string user, string passwd)
        {
            // Declared outside the try so the finally block can dispose the attachments; it stays
            // null if the constructor throws.
            System.Net.Mail.MailMessage mailMsg = null;
            try
            {
                mailMsg = new System.Net.Mail.MailMessage(sendemail, receiveemail);
                //设置邮件的主题
                mailMsg.Subject = subject;
                //设置邮件内容
                mailMsg.Body = body;
                //给邮件添加附件
                // The file is attached as generic binary, so the receiving side gets raw bytes
                // regardless of the file's extension.
                System.Net.Mail.Attachment attachment = new System.Net.Mail.Attachment(file, "application/octet-stream");
                // Copies the file's creation, write and access times into the attachment's content
                // disposition.
                System.Net.Mime.ContentDisposition disposition = attachment.ContentDisposition;
                disposition.CreationDate = System.IO.File.GetCreationTime(file);
                disposition.ModificationDate = System.IO.File.GetLastWriteTime(file);
                disposition.ReadDate = System.IO.File.GetLastAccessTime(file);
                mailMsg.Attachments.Add(attachment);
                //通过SMTP服务器地址构造SmtpClient类的对象，地址和端口取自配置文件      
                System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"], int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"]));
                //先以 STARTTLS 加密连接，用户名和密码不以明文发送
                smtp.EnableSsl = true;
                //设置认证方式和验证信息,验证邮件发送用户的邮箱名和密码    
                smtp.Credentials = new System.Net.NetworkCredential(user, passwd);
                //使用构造的mailMsg对象发送邮件
                smtp.Send(mailMsg);
                // Reached only after Send returns; a missing or non-numeric SmtpPort setting makes
                // int.Parse throw first, ending in the catch instead.
                MessageBox.Show("样本上传成功", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception err)
            {
                // Nothing is rethrown, so the caller cannot tell failure from success.
                MessageBox.Show(err.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            finally
            {
                //释放附件，样本文件不再被占用
                if (mailMsg != null) mailMsg.Attachments.Dispose();
            }
            
        }

    }
}
