/*
 * Runs the speech builder on the command-line arguments; any exception is printed and the process
 * exit code is set to -1.
 */
using System;

namespace audSpeechBuilder
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            try
            {
                var speechBuilder = new SpeechBuilder(args);
                speechBuilder.Run();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Environment.ExitCode = -1;
            }
        }
    }
}
