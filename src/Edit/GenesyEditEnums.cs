/*
 * Declares the kinds of edit variable and the flag-marked document status values used in the Edit
 * namespace.
 */
using Talnovia.ServiceModel;

namespace Genesy.Core.Edit
{
    public enum GenesyEditVariableType
    {
        Unknown,

        Variable,

        Parameter,

        ParseInput,

        Reserved
    }

    [Flags]
    public enum GenesyEditDocumentStatus
    {
        Unknown = 0,

        Dirty = 0x1,

        Update = 0x2,

        Error = 0x3,
    }
}
