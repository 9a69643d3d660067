using System.Collections;
using System.Collections.Generic;

namespace Genesy.Core
{
    /// <summary>
    /// Implementation de l'interface IComparer qui utilise une fonction genesy pour la rčgle de comparaison (IComparer.Compare)
    /// </summary>
    public class GenesyFunctionComparer : IComparer<object>
    {
        IGenesyFunction _function;

        public GenesyFunctionComparer(IGenesyFunction function)
        {
            _function = function;
        }

        /// <summary>
        /// The script function gets (x, y) as its two argument values, and its result is converted
        /// to int. Its sign gives the order, as for any IComparer.
        /// </summary>
        public int Compare(object x, object y)
        {
            return (int)GenesyCore.ExtractValue(
                _function.Execute(null, new object[] { x, y }, GenesyFunctionExecuteFlags.None), 
                typeof(int)
                );
        }
    }
}
