// Stand-in for the outside service library Talnovia.ServiceModel, which no package registry serves:
// the attribute that gives a service class its catalog name.
using System;

namespace Talnovia.ServiceModel
{
    /// <summary>
    /// Gives the name under which an instance of the class is registered when
    /// <see cref="ServiceRegistration{T}.Register(T)"/> is called without a name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class CatalogableAttribute : Attribute
    {
        public CatalogableAttribute(string name)
        {
            Name = name;
        }

        /// <summary>The catalog name.</summary>
        public string Name { get; }
    }
}
