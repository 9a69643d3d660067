/*
 * Static shortcuts that fetch the log, global catalog, unique-identifier and shell services
 * through Context.Require on every access.
 */
using Talnovia.ServiceModel;

namespace Genesy.Core
{
    public static class Services
    {
        public static IGenesyLog Log
        {
            get
            {
                return Context.Require<IGenesyLog>();
            }
        }

        public static IGenesyGlobalCatalog GlobalCatalog
        {
            get
            {
                return Context.Require<IGenesyGlobalCatalog>();
            }
        }

        public static IGenesyUniqueIdentifier UniqueIdentifier
        {
            get
            {
                return Context.Require<IGenesyUniqueIdentifier>();
            }
        }

        public static IShell Shell
        {
            get
            {
                return Context.Require<IShell>();
            }
        }
    }
}
