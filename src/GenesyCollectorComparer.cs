/*
 * Sorts collectors so that a higher Priority comes first and, among equal priorities, a higher
 * Order comes first; for example, priority 2 sorts before priority 1 whatever their Order.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;

namespace Genesy.Core
{
    public class GenesyCollectorComparer : IComparer<IGenesyCollector>
    {
        public static readonly GenesyCollectorComparer Instance = new GenesyCollectorComparer();

        private GenesyCollectorComparer()
        {
        }

        public int Compare(IGenesyCollector x, IGenesyCollector y)
        {
            // Tri par priorité.
            if (x.Priority != y.Priority)
                return y.Priority.CompareTo(x.Priority);

            // Tri par ordre.
            return y.Order.CompareTo(x.Order);
        }
    }
}
