/*
 * Declares a shell service that runs a script, runs a command that returns an int, or starts a
 * command through ExecuteAsync with no result.
 */
using Talnovia.ServiceModel;

namespace Genesy.Core;

public interface IShell : IService
{
    void ExecuteScript(string content);

    int Execute(string command, string commandArgs);

    void ExecuteAsync(string command, string commandArgs);
}
