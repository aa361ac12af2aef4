/*
 * Runs the entry point of the assembly that holds QRSender with no arguments while Console.Out
 * goes to a StringWriter, then expects exactly "Hello World!" and a newline.
 */
using System;
using System.IO;
using Xunit;

namespace QRCODE_SENDER.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void EntryPointPrintsHelloWorld()
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                typeof(QRSender).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                // Restoring the console in finally keeps later tests writing to the real console
                // even when the entry point throws.
                Console.SetOut(console);
            }

            Assert.Equal("Hello World!" + Environment.NewLine, output.ToString());
        }
    }
}
