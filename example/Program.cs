using System;
using System.Threading.Tasks;

namespace QRCODE_SENDER.Example
{
    /// <summary>
    /// Mails one QR code: dotnet run --project example -- HOST PORT FROM LOGIN PASSWORD TO DATA
    /// </summary>
    class Program
    {
        static async Task<int> Main(string[] args)
        {
            if (args.Length != 7)
            {
                Console.Error.WriteLine("usage: HOST PORT FROM LOGIN PASSWORD TO DATA");
                return 2;
            }

            var sender = new QRSender(args[0], int.Parse(args[1]), args[2], args[3], args[4]);
            var result = await sender.SendQRCODEMail(new MailManager(args[5], args[6]));
            if (result is Tuple<Exception, object> error)
            {
                Console.WriteLine("Error: " + error.Item1.Message + " (identity: " + error.Item2 + ")");
                return 1;
            }

            Console.WriteLine("Sent: " + result);
            return 0;
        }
    }

    /// <summary>
    /// Builds the mail from the recipient and the QR data given on the command line.
    /// </summary>
    class MailManager : IMailManager
    {
        private readonly string _to;
        private readonly string _data;

        public MailManager(string pTo, string pData)
        {
            _to = pTo;
            _data = pData;
        }

        public string GenerateMailObject() => "Your QR code " + _data;

        public string GenerateMailContent() => "<p>Your QR code for <b>" + _data + "</b> is attached.</p>";

        public string GetDataQRCODE() => _data;

        public string GetMailToSend() => _to;

        public object GetIdentity() => _to + "/" + _data;
    }
}
