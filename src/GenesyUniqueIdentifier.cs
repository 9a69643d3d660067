/*
 * Hands out names per base name by appending a counter. The first call returns the base name
 * itself, and later calls return base1, base2 and so on. Given a seed, the index handed to that
 * base and seed pair is remembered and returned again. Reset restarts one counter, and ResetAll
 * forgets every counter and seed.
 */
using System;
using System.Collections.Generic;
using Talnovia.ServiceModel;

namespace Genesy.Core
{
    public sealed class GenesyUniqueIdentifier : ServiceObject, IGenesyUniqueIdentifier
    {
        Dictionary<object, int> _names;

        public GenesyUniqueIdentifier()
        {
            _names = new Dictionary<object, int>();
        }

        public void Reset(string baseName)
        {
            _names[baseName] = 0;
        }

        /// <summary>
        /// Example: Next("x", null) called twice gives x, then x1. Next("x", s) then gives x2, and
        /// calling it again with s gives x2 again without moving the counter.
        /// </summary>
        public string Next(string baseName, object seed)
        {
            int index = -1;
            object fullName = null;

            if (seed != null)
            {
                // Keyed on the base name and the seed itself, so only equal seeds share one name.
                fullName = (baseName, seed);
                if (!_names.TryGetValue(fullName, out index))
                    index = -1;
            }

            if (index == -1)
            {
                if (!_names.TryGetValue(baseName, out index))
                    index = 0;

                _names[baseName] = index + 1;
            }

            if (fullName != null)
                _names[fullName] = index;

            if (index == 0)
                return baseName;
            else
                return baseName + index.ToString();
        }

        public void ResetAll()
        {
            _names.Clear();
        }
    }
}
