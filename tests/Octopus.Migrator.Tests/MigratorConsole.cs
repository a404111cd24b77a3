using System;
using System.IO;
using Xunit;

namespace Octopus.Migrator.Tests
{
    /// <summary>
    /// The tests that run the migrator's start: it writes to the console, which they read, so they
    /// run one at a time and apart from every other test.
    /// </summary>
    [CollectionDefinition(nameof(MigratorConsole), DisableParallelization = true)]
    public class MigratorConsole
    {
        public class RunResult
        {
            public int ExitCode;
            public string Output;
            public string Error;
        }

        /// <summary>
        /// Runs the start with these arguments, as the command line does, and keeps what it wrote.
        /// </summary>
        public static RunResult Run(params string[] args)
        {
            var output = new StringWriter();
            var error = new StringWriter();
            var previousOutput = Console.Out;
            var previousError = Console.Error;
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                var exitCode = Program.Main(args);
                return new RunResult {ExitCode = exitCode, Output = output.ToString(), Error = error.ToString()};
            }
            finally
            {
                Console.SetOut(previousOutput);
                Console.SetError(previousError);
            }
        }
    }
}
