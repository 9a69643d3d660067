/*
 * Keeps a named parameter list for a scope, together with start and end blocks, user contexts and
 * a version. The copy constructor takes the source's blocks, contexts and version, and merges new
 * parameters into the list. AddParameter updates a parameter by name or appends a new one.
 * EqualParameters compares two parameter lists slot by slot, by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Genesy.Nodes;

// Implementation of a dynamic context-scoped environment.

namespace Genesy.Core
{

    public sealed class GenesyEnvironment : NodeComponentEnvironment
    {
        public GenesyParameter[] Parameters;
        public GenesyContextBlock StartBlock;
        public GenesyContextBlock EndBlock;
        public string[] UserContexts;
        public long Version;
        
        public GenesyEnvironment()
        {
        }

        /// <summary>
        /// UserContexts and the block references are shared with the source. Only the parameter
        /// array is new, built from GenesyCore.MergeParameters.
        /// </summary>
        public GenesyEnvironment(GenesyEnvironment source, IEnumerable<GenesyParameter> newParameters)
        {
            this.Version = source.Version;
            this.EndBlock = source.EndBlock;
            this.StartBlock = source.StartBlock;
            this.UserContexts = source.UserContexts;
            
            this.Parameters = GenesyCore.MergeParameters(source.Parameters, newParameters).ToArray();
        }

        /// <summary>
        /// Reuses the first parameter with the same name, so a repeated name overwrites that entry
        /// instead of adding a duplicate. Otherwise the array grows by one, and a null array
        /// becomes length 1. The reused or new parameter then gets its value, type and formal
        /// argument, while Block and Flags are cleared.
        /// </summary>
        public void AddParameter(GenesyFormalArgument formalArgument, object value)
        {
            GenesyParameter usedParam = null;
            if (Parameters != null)
                usedParam = Parameters.FirstOrDefault(a => a.Name == formalArgument.Name);

            if (usedParam == null)
            {
                usedParam = new GenesyParameter();
                Array.Resize(ref Parameters, Parameters == null ? 1 : Parameters.Length + 1);
                Parameters[Parameters.Length - 1] = usedParam;
            }

            usedParam.Name = formalArgument.Name;
            usedParam.Value = GenesyCore.LoadArgument(value, formalArgument);
            usedParam.Flags = GenesyParameterFlags.None;
            usedParam.Type = formalArgument.Type;
            usedParam.Block = null;
            usedParam.FormalArgument = formalArgument;
        }

        /// <summary>
        /// Matching is positional and by reference: arrays of equal length match only if each slot
        /// holds the same GenesyParameter instance. Two null arrays match through the reference
        /// check, but one null array never matches.
        /// </summary>
        public bool EqualParameters(GenesyEnvironment other)
        {
            if (this == other)
                return true;

            if (this.Parameters == other.Parameters)
                return true;

            if ((this.Parameters == null) || (other.Parameters == null))
                return false;

            if (this.Parameters.Length != other.Parameters.Length)
                return false;

            for (int i=0;i<this.Parameters.Length;++i)
            {
                if (this.Parameters[i] != other.Parameters[i])
                    return false;
            }

            return true;
        }
    }
}
