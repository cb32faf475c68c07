using System;
using System.IO;
using Xunit;

// Program.Main reads and writes the console, which is one for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkerDaemon.Tests
{
    static class ProgramRun
    {
        /// <summary>
        /// Runs the program on the given standard input; returns its exit code and its output.
        /// </summary>
        public static (int, string) Main(string input, params string[] args)
        {
            var output = new StringWriter();
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            return (Program.Main(args), output.ToString().Trim());
        }
    }
}
