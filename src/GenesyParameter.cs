/*
 * Describes one named parameter: its value, declared type, owning block, base element, formal
 * argument and flag bits. The copy constructor copies the fields it assigns. IsReference, IsGlobal
 * and IsReadOnly each test one bit of Flags, and ToString writes the set bits as prefixes before
 * "name = value".
 */
using System;
using System.Linq;
using System.Text;
using Genesy.Nodes;

namespace Genesy.Core
{
    public sealed class GenesyParameter
    {
        public string Name;
        public object Value;
        public GenesyReference Type;
        public GenesyContextBlock Block;
        public GenesyParameterFlags Flags;
        public GenesyParameterType ParameterType;
        public GenesyElement BaseElement;
        public GenesyFormalArgument FormalArgument;

        public GenesyParameter()
        {
        }

        public GenesyParameter(GenesyParameter source)
        {
            this.Block = source.Block;
            this.Flags = source.Flags;
            this.Name = source.Name;
            this.Value = source.Value;
            this.Type = source.Type;
            this.BaseElement = source.BaseElement;
            this.FormalArgument = source.FormalArgument;
        }

        /// <summary>
        /// Prefixes always come in the order ref, global, readonly. Example: Reference and ReadOnly
        /// set, with name x and value 5, gives "ref readonly x = 5". A null Value adds nothing
        /// after " = ".
        /// </summary>
        public override string ToString()
        {
            StringBuilder text = new StringBuilder();

            if (IsReference)
                text.Append("ref ");
            if (IsGlobal)
                text.Append("global ");
            if (IsReadOnly)
                text.Append("readonly ");

            text.Append(Name).Append(" = ").Append(Value);

            return text.ToString();
        }

        public bool IsReference
        {
            get { return (Flags & GenesyParameterFlags.Reference) != 0; }
        }

        public bool IsGlobal
        {
            get { return (Flags & GenesyParameterFlags.Global) != 0; }
        }

        public bool IsReadOnly
        {
            get { return (Flags & GenesyParameterFlags.ReadOnly) != 0; }
        }
    }

}
