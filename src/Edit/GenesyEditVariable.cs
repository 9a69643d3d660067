/*
 * Plain data record pairing a name with an edit-element type, a variable kind and a declaring
 * element.
 */
using System;

namespace Genesy.Core.Edit
{
    public class GenesyEditVariable
    {
        public string?              Name;
        public Genesy.Nodes.INodeEditElement?      Type;
        public GenesyEditVariableType VariableType;
        public GenesyElement?       Declaration;
    }
}
