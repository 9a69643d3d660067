/*
 * Script functions that pass a command with its arguments, or a whole script text, straight to
 * Services.Shell. The async variant discards whatever ExecuteAsync returns.
 */
using Talnovia.ServiceModel;

namespace Genesy.Core
{
    public static class GenesySystemFunctions
    {
        [GenesyFunction("sys.exec")]
        public static void SysExec(string command, string commandArgs)
        {
            Services.Shell.Execute(command, commandArgs);
        }

        [GenesyFunction("sys.execAsync")]
        public static void SysExecAsync(string command, string commandArgs)
        {
            Services.Shell.ExecuteAsync(command, commandArgs);
        }

        [GenesyFunction("sys.execScript")]
        public static void SysExecScript(string content)
        {
            Services.Shell.ExecuteScript(content);
        }
    }
}
