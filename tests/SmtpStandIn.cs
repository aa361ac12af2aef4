using System;
using System.Diagnostics;
using System.IO;

namespace QRCODE_SENDER.Tests
{
    /// <summary>
    /// Runs stubs/smtp_server.py, the local mail server stand-in, for the tests that share it.
    /// </summary>
    public sealed class SmtpStandIn : IDisposable
    {
        /// <summary>
        /// Passed to the script as the valid credentials, and used by the tests as the correct
        /// login and password.
        /// </summary>
        public const string Login = "sender";
        public const string Password = "secret";

        private readonly Process _process;

        /// <summary>
        /// A new Guid for each instance keeps stored mails apart from other runs.
        /// </summary>
        public string MailDir { get; } = Path.Combine(Path.GetTempPath(), "qrsender-mail-" + Guid.NewGuid());

        public SmtpStandIn()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the base directory; GetDirectoryName returns null above the root,
            // which turns into FileNotFoundException.
            while (!File.Exists(Path.Combine(root, "stubs", "smtp_server.py")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))
                       ?? throw new FileNotFoundException("stubs/smtp_server.py not found");
            // The script path and MailDir are quoted so that spaces survive; the login and
            // password are not.
            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"\"{Path.Combine(root, "stubs", "smtp_server.py")}\" \"{MailDir}\" {Login} {Password}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // The stand-in prints one line once all three ports listen.
            if (_process.StandardOutput.ReadLine() == null)
                throw new InvalidOperationException("SMTP stand-in did not start: " + _process.StandardError.ReadToEnd());
        }

        public void Dispose()
        {
            // The server is stopped and awaited before the recursive delete so that it no longer
            // writes into MailDir.
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(MailDir, true);
        }
    }
}
