/*
 * A resolution context that starts with no resolvers and keeps them in a plain List, so resolvers
 * must be added afterwards through Add or Resolvers.
 */
using System.Collections.Generic;
using Genesy.Nodes;

namespace Genesy.Core
{
    public class GenesySimpleResolutionContext : GenesyResolutionContext
    {
        public GenesySimpleResolutionContext(GenesyResolverFlags flags)
            : base(null, flags)
        {

        }

        protected override IList<INodeResolver> CreateResolversList()
        {
            return new List<INodeResolver>();
        }
    }
}
