using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using MimeKit;
using Xunit;
using ZXing;

namespace QRCODE_SENDER.Tests
{
    public class QRSenderTests : IClassFixture<SmtpStandIn>
    {
        private const string From = "shop@localhost";
        private const string To = "client@localhost";

        private readonly SmtpStandIn _server;

        public QRSenderTests(SmtpStandIn pServer)
        {
            _server = pServer;
        }

        /// <summary>
        /// The recipient is fixed and the subject and identity come from the data, so data "A-465"
        /// expects subject "Ticket A-465" and identity "id-A-465".
        /// </summary>
        private class MailManager : IMailManager
        {
            private readonly string _data;

            public MailManager(string pData)
            {
                _data = pData;
            }

            public string GenerateMailObject() => "Ticket " + _data;
            public string GenerateMailContent() => "<p>Your ticket <b>" + _data + "</b></p>";
            public string GetDataQRCODE() => _data;
            public string GetMailToSend() => To;
            public object GetIdentity() => "id-" + _data;
        }

        /// <summary>
        /// The host is always localhost and the login is fixed; failure cases override only the
        /// password.
        /// </summary>
        private static Task<object> Send(int port, IMailManager manager, string password = SmtpStandIn.Password) =>
            new QRSender("localhost", port, From, SmtpStandIn.Login, password).SendQRCODEMail(manager);

        /// <summary>
        /// Sends the data and checks the call's result and the one message the stand-in stored.
        /// </summary>
        private async Task SendAndCheck(int port, string data, string disposition)
        {
            // Because the directory is shared, only files that are absent from this snapshot
            // count, and Single then demands exactly one new mail.
            var before = Directory.GetFiles(_server.MailDir);

            // On success the call returns the manager's identity.
            Assert.Equal("id-" + data, await Send(port, new MailManager(data)));

            var file = Directory.GetFiles(_server.MailDir).Except(before).Single();
            var message = MimeMessage.Load(file);
            Assert.Equal(From, message.From.Mailboxes.Single().Address);
            Assert.Equal(To, message.To.Mailboxes.Single().Address);
            Assert.Equal("Ticket " + data, message.Subject);
            // Mono's SmtpClient puts the HTML part before the first boundary: look in the raw text.
            Assert.Contains("<p>Your ticket <b>" + data + "</b></p>", File.ReadAllText(file));

            // The image is found by its file name, e.g. data "C-25" gives "ShapeC-25.jpg"; Single
            // fails when there is no such part or more than one.
            var image = message.BodyParts.OfType<MimePart>().Single(p => p.FileName == "Shape" + data + ".jpg");
            Assert.Equal("image/jpeg", image.ContentType.MimeType);
            // Port 465 expects an attachment; ports 587 and 25 expect an inline part.
            Assert.Equal(disposition, image.ContentDisposition.Disposition);
            using (var stream = new MemoryStream())
            {
                image.Content.DecodeTo(stream);
                using (var bitmap = new Bitmap(stream))
                {
                    Assert.Equal(new Size(600, 600), bitmap.Size);
                    Assert.Equal(data, new BarcodeReader().Decode(bitmap).Text);
                }
            }

            // The image file must also remain in the directory of the QRSender assembly.
            var startupDirectory = Path.GetDirectoryName(typeof(QRSender).Assembly.Location);
            Assert.True(File.Exists(Path.Combine(startupDirectory, "Shape" + data + ".jpg")));
        }

        [Fact]
        public Task Port465SendsThroughMailKitWithImplicitTls() =>
            SendAndCheck(465, "A-465", ContentDisposition.Attachment);

        [Fact]
        public async Task Port587SendsWithStartTlsAndReplacesTheImageOnASecondSend()
        {
            await SendAndCheck(587, "B-587", ContentDisposition.Inline);
            // Sending the same data again must still store a new mail and leave a readable image
            // file under the same name.
            await SendAndCheck(587, "B-587", ContentDisposition.Inline);
        }

        [Fact]
        public Task Port25SendsInPlainText() =>
            SendAndCheck(25, "C-25", ContentDisposition.Inline);

        /// <summary>
        /// With data "/../../outside" the image name becomes Shape/../../outside.jpg, which
        /// resolves to one level above the startup directory, and an ArgumentException is expected.
        /// </summary>
        [Theory]
        [InlineData(465, "wrong", "bad-password-465", typeof(MailKit.Security.AuthenticationException))]
        [InlineData(587, "wrong", "bad-password-587", typeof(SmtpException))]
        [InlineData(2525, SmtpStandIn.Password, "no-server", typeof(SmtpException))]
        [InlineData(587, SmtpStandIn.Password, "/../../outside", typeof(ArgumentException))]
        public async Task FailedSendReturnsTheExceptionWithTheIdentityAndTracesIt(int port, string password,
            string data, Type expected)
        {
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            // The listener is removed in finally so later tests do not keep writing into this
            // StringWriter.
            Trace.Listeners.Add(listener);
            try
            {
                var error = Assert.IsType<Tuple<Exception, object>>(await Send(port, new MailManager(data), password));

                Assert.IsType(expected, error.Item1);
                Assert.Equal("id-" + data, error.Item2);
                // Flushing pushes everything the listener holds into the StringWriter before it is
                // read.
                listener.Flush();
                Assert.Contains("id-" + data + " Error : ", trace.ToString());
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public async Task DataWithDotsThatStaysInTheStartupDirectoryIsNotRefused()
        {
            // "Shape" + "../x" + ".jpg" is Shape../x.jpg; its first segment "Shape.." is an
            // ordinary name, so the path stays below the startup directory, and the failure must
            // come from something other than an ArgumentException.
            var error = Assert.IsType<Tuple<Exception, object>>(await Send(25, new MailManager("../x")));

            Assert.IsNotType<ArgumentException>(error.Item1);
        }

        [Theory]
        [InlineData(465)]
        [InlineData(587)]
        public async Task NullManagerReturnsTheExceptionWithANullIdentity(int port)
        {
            // A null manager must still come back as a result and not be thrown: a
            // NullReferenceException with a null identity.
            var error = Assert.IsType<Tuple<Exception, object>>(await Send(port, null));

            Assert.IsType<NullReferenceException>(error.Item1);
            Assert.Null(error.Item2);
        }
    }
}
