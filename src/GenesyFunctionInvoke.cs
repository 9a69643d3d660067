/*
 * Pairs a function with the argument values to call it with.
 */
namespace Genesy.Core
{
    public class GenesyFunctionInvoke
    {
        public IGenesyFunction Function;
        public object[] ArgumentsValue;

        public GenesyFunctionInvoke()
        {
        }
    }
}
