/*
 * Holds a library path and maximum stack sizes, with defaults set by the field initializers.
 */
using Talnovia.ServiceModel;
using Genesy.Nodes;

namespace Genesy.Core
{
    public class GenesyRuntimeOptions
    {
        public string LibraryPath;
        public int MaxParameterStackSize = 1000;
        public int MaxBlockStackSize = 200;
        public int MaxCastStackSize = 200;
        public int MaxNavigateStackSize = 50;
        public int MaxWriteStackSize = 50;
    }


}
