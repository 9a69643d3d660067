using System;
using Talnovia.ServiceModel;
using System.Diagnostics;

namespace Genesy.Core
{
    /// <summary>
    /// Runs commands by starting operating-system processes. Script execution is not supported.
    /// </summary>
    public class WindowShell : ServiceObject, IShell
    {
        public void ExecuteScript(string content)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Blocks until the process exits and returns its exit code.
        /// </summary>
        public int Execute(string command, string commandArgs)
        {
            using var process = Process.Start(command, commandArgs);
            process.WaitForExit();
            return process.ExitCode;
        }

        public void ExecuteAsync(string command, string commandArgs)
        {
            // Fire-and-forget: the exit code is never observed. The process object is released at
            // once; the process runs on.
            Process.Start(command, commandArgs)?.Dispose();
        }
    }
}
