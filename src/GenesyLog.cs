/*
 * Defines log categories and a log service that clears itself, writes text under a category and
 * records exceptions.
 */
using Talnovia.ServiceModel;

namespace Genesy.Core;

public enum GenesyLogCategory
{
    Info,
    Warning,
    Debug,
    Error
}

public interface IGenesyLog : IService
{
    void Clear();
    void Write(string text, GenesyLogCategory category);
    void WriteException(Exception ex);
}
