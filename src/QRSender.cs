/*
 * Builds a JPEG QR code from a mail manager's data, saves it beside the running assembly, and
 * emails it to the manager's recipient. SendQRCODEMail picks the transport by port: 465 goes
 * through MailKit with TLS from connect, any other port through System.Net.Mail. Both send paths
 * follow the same order: capture the identity, delete any stale image, regenerate it with
 * GenQR_Code, attach it, then send. GetImagePath derives the file name from the QR data and is
 * shared by the save and attach steps, so both reach the same file. Errors raised inside a send
 * path are traced and returned as a tuple of the exception and the identity.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using ZXing;
using ZXing.Common;

namespace QRCODE_SENDER
{
    public class QRSender
    {
        /// <summary>
        /// Connection settings are fixed at construction; the port also picks the send path and
        /// whether SSL is used.
        /// </summary>
        private readonly string _host;
        private readonly int _port;
        private readonly string _fromEmail;
        private readonly string _credentialUserName;
        private readonly string _credentialPassword;

        /// <summary>
        /// manage mail send,
        /// Use _port == 465 for using secure SSL connection
        /// or not
        /// </summary>
        /// <param name="pHost"></param>
        /// <param name="pPort"></param>
        /// <param name="pFromEmail"></param>
        /// <param name="pCredentialUserName"></param>
        /// <param name="pCredentialPassword"></param>
        public QRSender(string pHost, int pPort, string pFromEmail, string pCredentialUserName,
            string pCredentialPassword)
        {
            _host = pHost;
            _port = pPort;
            _fromEmail = pFromEmail;
            _credentialUserName = pCredentialUserName;
            _credentialPassword = pCredentialPassword;
        }

        /// <summary>
        /// 改善了发送性能
        /// </summary>
        /// <param name="pMailManager"></param>
        private async Task<object> MailKitSendMail(IMailManager pMailManager)
        {
            // Any exception while building, generating or sending is caught below and becomes the
            // return value, including the ArgumentException from GetImagePath.
            try
            {
                // On success this identity is returned unchanged, so callers tell outcomes apart
                // by checking for a Tuple<Exception, object>.
                var identity = pMailManager?.GetIdentity();
                var email = new MimeMessage();
                // Display names are left empty, so only the bare addresses appear in the headers.
                email.From.Add(new MailboxAddress("", _fromEmail));
                email.To.Add(new MailboxAddress("", pMailManager.GetMailToSend()));
                //设置邮件主题
                email.Subject = pMailManager.GenerateMailObject();

                //设置邮件内容
                var builder = new BodyBuilder();
                //添加附件
                var data = pMailManager.GetDataQRCODE();
                var path = GetImagePath(data);
                // An image left from an earlier send with the same data is removed first;
                // collecting and waiting for finalizers lets unreferenced objects that may still
                // hold the file let go of it before deletion.
                if (File.Exists(path))
                {
                    GC.Collect(); //清理内存中的图片
                    GC.WaitForPendingFinalizers();
                    File.Delete(path);
                }

                // The image must exist before ReadAllBytes below, which reads the same path that
                // GenQR_Code wrote through GetImagePath.
                GenQR_Code(data);
                builder.Attachments.Add("Shape" + data + ".jpg",
                    File.ReadAllBytes(path),
                    new ContentType("image", "jpeg"));
                builder.HtmlBody = pMailManager.GenerateMailContent();
                email.Body = builder.ToMessageBody();
                //使用SMTP服务器端 
                using (var smtp = new MailKit.Net.Smtp.SmtpClient())
                {
                    // This path is reached only for port 465, where TLS starts at connect time.
                    await smtp.ConnectAsync(_host, _port, SecureSocketOptions.SslOnConnect);
                    await smtp.AuthenticateAsync(_credentialUserName, _credentialPassword);
                    //发送邮件并且关闭服务 
                    await smtp.SendAsync(email);
                    // Passing true sends QUIT before closing the connection.
                    await smtp.DisconnectAsync(true);
                }

                return identity;
            }
            catch (Exception ex)
            {
                // GetIdentity is called again here because identity is scoped to the try block.
                Trace.TraceError(pMailManager?.GetIdentity() + " Error : " + ex.Message + ex.InnerException?.Message);
                return new Tuple<Exception, object>(ex, pMailManager?.GetIdentity());
            }
        }

        /// <summary>
        /// 不安全的发送模式
        /// </summary>
        /// <param name="pMailManager"></param>
        private async Task<object> DefaultSendMail(IMailManager pMailManager)
        {
            var mail = new MailMessage();
            try
            {
                var identity = pMailManager?.GetIdentity();
                //设置邮件内容
                //设置邮件类型
                var aview = AlternateView.CreateAlternateViewFromString(pMailManager.GenerateMailContent(), null,
                    "text/html");

                var data = pMailManager.GetDataQRCODE();
                var path = GetImagePath(data);
                // Same stale-image cleanup as the MailKit path, for the same reason.
                if (File.Exists(path))
                {
                    GC.Collect(); //清理内存中的图片
                    GC.WaitForPendingFinalizers();
                    File.Delete(path);
                }

                GenQR_Code(data);
                // The HTML content travels as a text/html alternate view, and the QR image as a
                // separate attachment.
                mail.AlternateViews.Add(aview);
                // 在邮件附件中加图片文件
                var attachment = new Attachment(path);
                mail.Attachments.Add(attachment);
                // Marking the disposition inline asks mail clients to show the image in place
                // rather than only as a download.
                attachment.ContentDisposition.Inline = true;
                //设置发件人
                //发件人地址
                mail.From = new MailAddress(_fromEmail);
                //收件人地址
                mail.To.Add(new MailAddress(pMailManager.GetMailToSend()));
                //邮件主题
                mail.Subject = pMailManager.GenerateMailObject();

                //此邮件是否为Html格式
                mail.IsBodyHtml = true;
                //设置smtp信息
                using (var MailClient = new System.Net.Mail.SmtpClient(_host, _port))
                {
                    MailClient.DeliveryMethod = SmtpDeliveryMethod.Network;

                    //smtp服务器邮箱、密码，
                    if (_credentialUserName != String.Empty)
                    {
                        MailClient.UseDefaultCredentials = false;
                        MailClient.Credentials = new NetworkCredential(_credentialUserName, _credentialPassword);
                    }
                    else
                    {
                        MailClient.UseDefaultCredentials = true;
                    }

                    // Port 25 is the only port sent without SSL; every other port reaching this
                    // path enables it.
                    if (_port != 25)
                        MailClient.EnableSsl = true;
                    await MailClient.SendMailAsync(mail);
                }
                return identity;
            }
            catch (Exception ex)
            {
                Trace.TraceError(pMailManager?.GetIdentity() + " Error : " + ex.Message + ex.InnerException?.Message);
                return new Tuple<Exception, object>(ex, pMailManager?.GetIdentity());
            }
            finally
            {
                // Runs on success and failure alike; disposing the message also disposes its
                // attachments.
                mail?.Dispose();
            }
        }

        /// <summary>
        /// 发送邮件带附件
        /// </summary>
        /// <param name="pMailManager"></param>
        public async Task<object> SendQRCODEMail(IMailManager pMailManager)
        {
            // Returns the identity on success or a Tuple<Exception, object> on failure, since both
            // send paths catch their own errors.
            if (_port == 465)
                return await MailKitSendMail(pMailManager);
            return await DefaultSendMail(pMailManager);
        }

        #region Methods

        /// <summary>
        /// 获取启动文件所在目录
        /// </summary>
        /// <returns></returns>
        private static string AssemblyDirectory
        {
            get
            {
                // UriBuilder plus UnescapeDataString turns percent escapes such as %20 back into
                // plain characters before the directory is taken.
                var built = new UriBuilder(Assembly.GetExecutingAssembly().Location);
                var assemblyPath = Uri.UnescapeDataString(built.Path);
                return Path.GetDirectoryName(assemblyPath);
            }
        }

        /// <summary>
        /// 获取二维码图片在启动目录中的路径
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        private static string GetImagePath(string code)
        {
            // The base is normalized to end in exactly one separator, so the prefix test below
            // cannot match a sibling folder such as AppBin2 when the base is AppBin.
            var baseDir = Path.GetFullPath(AssemblyDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves dot segments: code /../../x gives Shape/../../x.jpg, which
            // climbs one level above baseDir and fails the prefix check.
            var path = Path.GetFullPath(Path.Combine(baseDir, $"Shape{code}.jpg"));
            if (!path.StartsWith(baseDir, StringComparison.Ordinal))
                throw new ArgumentException("QR code data cannot be used as an image file name.", nameof(code));
            return path;
        }

        /// <summary>
        /// 获取图片编码器
        /// </summary>
        /// <param name="mimeType"></param>
        /// <returns></returns>
        private static ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            // Linear search by exact MIME type; null when no installed encoder matches.
            var encoders = ImageCodecInfo.GetImageEncoders();
            for (var i = 0; i < encoders.Length; i++)
                if (encoders[i].MimeType == mimeType)
                    return encoders[i];

            return null;
        }

        private static void GenQR_Code(string code)
        {
            // The QR code is rendered at 600 by 600 pixels.
            var writer = new BarcodeWriter()
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new EncodingOptions
                {
                    Height = 600,
                    Width = 600,
                }
            };
            // The bitmap is disposed right after SaveImage writes it to GetImagePath(code).
            using (var bmp = writer.Write(code))
                SaveImage(bmp, code);
        }

        /// <summary>
        /// 保存图片
        /// </summary>
        /// <param name="myBitmap"></param>
        private static void SaveImage(Bitmap myBitmap, string code)
        {
            var ici = GetEncoderInfo("image/jpeg"); // 或者使用 image/gif
            using (var myEncoderParameters = new EncoderParameters(1))
            {
                //使用25%的品质质量比例
                myEncoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, 25L);
                // Recomputing the path from code yields the same file that the send methods delete
                // beforehand and attach afterwards.
                myBitmap.Save(GetImagePath(code), ici, myEncoderParameters);
            }
        }

        #endregion
    }
}
