/*
 * Console entry point; it only prints a greeting and exits.
 */
using System;

namespace QRCODE_SENDER
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Hello World!");
        }
    }
}
