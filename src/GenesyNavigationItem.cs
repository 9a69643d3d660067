/*
 * Describes one step of a navigation reference, along with the small value types it is built from.
 * Load walks the parse subtree recursively: group and element symbols create new entries, and the
 * symbols that follow fill the last element of the last group, so elements must be nested inside
 * groups. ToString writes the step back in the same notation. ResolveIdentifiers produces a copy
 * with every identifier evaluated, and IsCostant decides whether the step is constant. Each group
 * is one alternative element set, and AccessData condenses a simple group into a name and a type
 * list.
 */
using System;
using Genesy.Nodes;
using Genesy.Nodes.Serialization;

using ParserNet;
using System.Linq;
using Genesy.Core.Expression;

namespace Genesy.Core
{
    public struct GenesyArgument
    {
        public GenesyExpression Expression;
        public GenesyArgumentModifier Modifier;

        /// <summary>
        /// Computed from Modifier, so the serializer skips it. It is true whenever the Reference
        /// bit is set; other bits are ignored.
        /// </summary>
        [SerializerIgnore]
        public bool IsReference => (Modifier & GenesyArgumentModifier.Reference) != 0;
    }

    /// <summary>
    /// One alternative of a specific selection. All its elements belong to that alternative, and
    /// ToString prints separate groups with | between them.
    /// </summary>
    public struct GenesySpecificElementGroup
    {
        public GenesySpecificElement[] Elements;

        /// <summary>
        /// Because this is a struct, the cache lives in whichever copy the getter runs on. Reading
        /// through the array element, as Groups[i].AccessData, keeps the cache; a local copy
        /// computes its own.
        /// </summary>
        private GroupAccessData _groupAccessData;
        private bool _groupAccessDataLoaded;

        /// <summary>
        /// The result is computed once and then cached; a null result is cached as well. There is
        /// no direct access data when any element is negated or a tag, or more than one name element
        /// is present.
        /// </summary>
        public GroupAccessData AccessData
        {
            get
            {
                if (!_groupAccessDataLoaded)
                {
                    _groupAccessDataLoaded = true;

                    if (Elements.Any(a => a.NotMode || a.ElementType == GenesySpecificElementType.Tag))
                        return null;
                    if (Elements.Count(a => a.ElementType == GenesySpecificElementType.Name) > 1)
                        return null;

                    _groupAccessData = new GroupAccessData();

                    // With no name element, SingleOrDefault returns a default element whose
                    // Identifier is null, so Name stays unset. For elements [Name Section,
                    // TypeName Cmd], Name comes from Section and Types holds the one evaluated Cmd
                    // identifier.
                    var nameSpecific = Elements.SingleOrDefault(a => a.ElementType == GenesySpecificElementType.Name);
                    if (nameSpecific.Identifier != null)
                        _groupAccessData.Name = nameSpecific.Identifier.Evaluate();
                    _groupAccessData.Types = Elements
                        .Where(a => a.ElementType == GenesySpecificElementType.TypeName)
                        .Select(a => a.Identifier.Evaluate()).ToArray();
                }

                return _groupAccessData;
            }
        }
    }

    /// <summary>
    ///     Rappresenta un singolo elemento dell'espressione di riferimento. 
    ///     Il riferimento "Section#1 > Command" contiene due item: nel primo il criterio di selezione è di tipo specifico ed ha 2 elementi da ricercare
    /// </summary>
    [SerializerOperation(@"
    Prop NotMode
    Prop ItemType
    Prop ItemMode
    Prop Identifier
    <For Var=""i"" To=""Groups.Length -1"">
    Arr Name=""Groups"" Index=""i""
        <For Var=""j"" To=""Groups[i].Elements.Length -1"">
        Arr Name=""Elements"" Index=""j""
        Prop NotMode
        Prop ElementType
            Prop Identifier
        End Arr
        </For>
    End Arr
    </For>
    <For Var=""i"" To=""Arguments.Length -1"">
    Arr Name=""Arguments"" Index=""i"" Type=""Element""/>
    </For>
    Prop Filter")]
    public sealed class GenesyNavigationItem : IGenesyParsable
    {
        /// <summary>
        /// The reference this item belongs to. Load uses its Owner as the owner of every
        /// expression, identifier and argument it parses.
        /// </summary>
        public GenesyReference Owner;

        public GenesyNavigationItemType ItemType;
        public GenesyNavigationItemMode ItemMode;
        /// <summary>
        /// Null until Load meets a SpecificElementGroup symbol, or set by the constructor for a
        /// Specific item.
        /// </summary>
        public GenesySpecificElementGroup[] Groups;
        public GenesyExpression Filter;
        public GenesyArgument[] Arguments;
        public GenesyNavigationItemFlags Flags;
        /// <summary>
        /// For a Variable item, the name without its leading character. For a Specific item, the
        /// static text of the first name element.
        /// </summary>
        public string Identifier;
        /// <summary>
        /// Selects the @ or @@ prefix that ToString writes for a Specific item. IsCostant treats
        /// any value other than None as non-constant.
        /// </summary>
        public GenesyNavigationValueMode ValueMode;

        public GenesyNavigationItem(GenesyReference owner)
        {
            Owner = owner;
        }

        public GenesyNavigationItem(GenesyReference owner, string identifier, GenesyNavigationItemType type, GenesySpecificElementType elementType) 
        {
            Owner = owner;
            ItemType = type;
            // A Specific item gets one group with one element carrying the identifier as static
            // text. Every other type keeps the identifier in Identifier instead.
            if (ItemType == GenesyNavigationItemType.Specific)
                Groups = new GenesySpecificElementGroup[]
                {
                    new GenesySpecificElementGroup()
                    {
                        Elements = new GenesySpecificElement[]
                        {
                            new GenesySpecificElement()
                            {
                                ElementType = elementType,
                                Identifier = new GenesyIdentifier() { Static = identifier },
                            }
                        }
                    }
                };
            else
                Identifier = identifier;
        }

        public void ToString(IndentTextWriter result, string format)
        {
            switch (ItemType)
            {
                case GenesyNavigationItemType.This:
                    result.Write('.');
                    break;

                case GenesyNavigationItemType.Any:
                    result.Write('*');
                    break;

                case GenesyNavigationItemType.Parent:
                    result.Write("..");
                    break;

                case GenesyNavigationItemType.Base:
                    result.Write("base");
                    break;

                case GenesyNavigationItemType.Variable:
                    result.Write('$').Write(Identifier);
                    break;

                case GenesyNavigationItemType.Specific:
                        // The value prefix is written once, before all groups. Each element is
                        // then written with ! for negation, # for a type name and & for a tag in
                        // front of its identifier.
                        if (ValueMode == GenesyNavigationValueMode.Value)
                            result.Write('@');
                        else if (ValueMode == GenesyNavigationValueMode.ValueOrChildType)
                            result.Write("@@");
                    for (int n = 0; n < Groups.Length; n++)
                    {
                        if (n > 0)
                            result.Write('|');

                        foreach (var specific in Groups[n].Elements)
                        {
                            if (specific.NotMode)
                                result.Write('!');
                            if (specific.ElementType == GenesySpecificElementType.TypeName)
                                result.Write('#');
                            if (specific.ElementType == GenesySpecificElementType.Tag)
                                result.Write('&');
                            result.Write(specific.Identifier);
                        }
                    }
                    break;
            }

            // An empty Arguments array still writes (), so a create-instance step with no
            // arguments prints as ().
            if (Arguments != null)
            {
                result.Write('(');
                for (int n = 0; n < Arguments.Length; n++)
                {
                    if (n > 0)
                        result.Write(", ");

                    if (Arguments[n].IsReference)
                        result.Write("ref ");

                    Arguments[n].Expression.ToString(result, string.Empty);
                }
                result.Write(')');
            }
            if (Filter != null)
            {
                result.Write('[');
                Filter.ToString(result, string.Empty);
                result.Write(']');
            }
        }

        public sealed override string ToString()
        {
            // Produces the same text as the writer overload with an empty format.
            using (System.IO.StringWriter w = new System.IO.StringWriter())
            {
                ToString(new IndentTextWriter(w), "");
                return w.ToString();
            }
        }

        #region Load

        public void Load(DeriveNode node, GenesyParser parser)
        {
            // Symbols without a case are descended into, so the relevant symbols are found at any
            // depth under this node.
            foreach (var child in node.Children)
            {
                var symbol = (GenesySymbol)child.SymbolId;
                switch (symbol)
                {
                    case GenesySymbol.ThisElement:
                        ItemType = GenesyNavigationItemType.This;
                        break;
                    case GenesySymbol.BaseReference:
                        ItemType = GenesyNavigationItemType.Base;
                        break;
                    case GenesySymbol.ParentElement:
                        ItemType = GenesyNavigationItemType.Parent;
                        break;
                    case GenesySymbol.VariableReference:
                        ItemType = GenesyNavigationItemType.Variable;
                        // Drops the first character of the token text, the one ToString writes
                        // back as $.
                        Identifier = child.Text.Substring(1);
                        break;
                    case GenesySymbol.AnyElement:
                        ItemType = GenesyNavigationItemType.Any;
                        break;
                    case GenesySymbol.CreateInstance:
                        Flags |= GenesyNavigationItemFlags.CreateInstance;
                        // The empty array marks the call. The recursive Load then replaces it if
                        // the subtree contains an ArgumentList.
                        Arguments = new GenesyArgument[0];
                        
                        Load(child, parser);
                        break;
                    case GenesySymbol.ArgumentList:
                        Arguments = parser.ParseArgumentList(Owner.Owner, child);
                        break;

                    case GenesySymbol.SpecificElementNegation:
                        // Applies to the last element of the last group. The negation symbol must
                        // therefore come after a SpecificElement symbol inside a
                        // SpecificElementGroup has created that element.
                        Groups[Groups.Length - 1].Elements[Groups[Groups.Length - 1].Elements.Length - 1].NotMode = true;
                        break;

                    case GenesySymbol.SpecificElementIdentifier:
                        GenesyIdentifier identifier;

                        // A child node gives a parsed identifier, while a bare token becomes
                        // static text.
                        if (child.Children.Count > 0)
                            identifier = parser.ParseIdentifier(Owner.Owner, child.Children[0]);
                        else
                            identifier = new GenesyIdentifier() { Static = child.Text };

                        Groups[Groups.Length - 1].Elements[Groups[Groups.Length - 1].Elements.Length - 1].Identifier = identifier;
                        // Only the first name element sets Identifier, since Identifier is written
                        // only while it is still null.
                        if (Groups[Groups.Length - 1].Elements[Groups[Groups.Length - 1].Elements.Length - 1].ElementType == GenesySpecificElementType.Name && Identifier == null)
                            Identifier = identifier.Static;
                        break;

                    case GenesySymbol.SpecificElementType:
                        switch (child.Text)
                        {
                            case "#":
                                Groups[Groups.Length - 1].Elements[Groups[Groups.Length - 1].Elements.Length - 1].ElementType = GenesySpecificElementType.TypeName;
                                break;

                            case "&":
                                Groups[Groups.Length - 1].Elements[Groups[Groups.Length - 1].Elements.Length - 1].ElementType = GenesySpecificElementType.Tag;
                                break;

                            default:
                                throw new NotSupportedException();
                        }
                        break;

                    case GenesySymbol.SpecificElement:
                        // Grows the last group's element array by one. The new element starts at
                        // default values, so its type stays the enum default until a
                        // SpecificElementType symbol sets TypeName or Tag.
                        Array.Resize(ref Groups[Groups.Length - 1].Elements, Groups[Groups.Length - 1].Elements == null ? 1 : Groups[Groups.Length - 1].Elements.Length + 1);
                        Load(child, parser);
                        break;

                    case GenesySymbol.SpecificElementValue:
                        switch (child.Text)
                        {
                            case "@":
                                ValueMode = GenesyNavigationValueMode.Value;
                                break;

                            case "@@":
                                ValueMode = GenesyNavigationValueMode.ValueOrChildType;
                                break;

                            default:
                                throw new NotSupportedException();
                        }
                        break;

                    case GenesySymbol.SpecificElementGroup:
                        ItemType = GenesyNavigationItemType.Specific;
                        // Each group symbol appends a new alternative and switches the item to
                        // Specific before its elements are loaded.
                        Array.Resize(ref Groups, Groups == null ? 1 : Groups.Length + 1);
                        Load(child, parser);
                        break;

                    case GenesySymbol.ElementFilter:
                        // Only the first child of the filter node is parsed as the expression.
                        Filter = TransformFilter(parser.ParseExpression(Owner.Owner, child.Children[0], GenesyParseExpressionFlags.None));
                        break;

                    default:
                        Load(child, parser);
                        break;
                }
            }
        }

        private GenesyExpression TransformFilter(GenesyExpression filter)
        {
            // A filter that is only a simple-type reference is rewritten as an is check of the
            // variable named this against that type. Any other filter is returned unchanged.
            GenesyReferenceExpression refExp = filter as GenesyReferenceExpression;

            if (refExp != null && refExp.Reference.ReferenceType == GenesyReferenceType.SimpleType)
                return new GenesyTypeCheckExpression()
                {
                    Owner = filter.Owner,
                    Operator = GenesyTypeCheckOperator.Is,
                    Left = new GenesyReferenceExpression("this", GenesyNavigationItemType.Variable),
                    Right = refExp,
                };
            
            return filter;
        }
        #endregion

        #region internal

        internal bool HasDynamicIdentifiers()
        {
            // True when any element of any group has a Dynamic identifier part. A null Groups
            // gives false.
            if (Groups != null)
                foreach (var specific in Groups.SelectMany(a => a.Elements))
                    if (specific.Identifier != null && specific.Identifier.Dynamic != null)
                        return true;

            return false;
        }

        /// <summary>
        /// The copy has every identifier evaluated to a static string. Filter and Arguments are
        /// shared with this item rather than copied; Flags are copied, so IsCreateInstance carries
        /// over to the result.
        /// </summary>
        internal GenesyNavigationItem ResolveIdentifiers()
        {
            GenesyNavigationItem result = new GenesyNavigationItem(Owner);

            result.Identifier = Identifier;
            result.ItemMode = ItemMode;
            result.ItemType = ItemType;
            result.ValueMode = ValueMode;
            result.Filter = Filter;
            result.Arguments = Arguments;
            result.Flags = Flags;

            if (Groups != null)
            {
                // Fresh groups are built, so the AccessData cache is not carried over and each
                // copied group computes its own.
                result.Groups = new GenesySpecificElementGroup[Groups.Length];
                for (int n = 0; n < Groups.Length; n++)
                    if (Groups[n].Elements != null)
                    {
                        result.Groups[n].Elements = new GenesySpecificElement[Groups[n].Elements.Length];
                        for (int i = 0; i < Groups[n].Elements.Length; i++)
                        {
                            result.Groups[n].Elements[i] = new GenesySpecificElement();

                            result.Groups[n].Elements[i].NotMode = Groups[n].Elements[i].NotMode;
                            result.Groups[n].Elements[i].ElementType = Groups[n].Elements[i].ElementType;
                            // Each identifier is evaluated now, and only the resulting string is
                            // kept, as Static.
                            result.Groups[n].Elements[i].Identifier = new GenesyIdentifier()
                            {
                                Static = Groups[n].Elements[i].Identifier.Evaluate(),
                            };
                        }
                    }
            }

            return result;
        }

        public GenesyExpression[] ExtractArguments()
        {
            // Null Arguments means no call and gives null. A create-instance step gets an empty
            // list instead, so callers can tell a constructor call with no arguments from a plain
            // step.
            if (Arguments == null)
            {
                if (IsCreateInstance)
                    return new GenesyExpression[0];
                else
                    return null;
            }

            // Modifiers such as ref are dropped; only the expressions are returned, in their
            // original order.
            return Arguments.Select(a => a.Expression).ToArray();
        }

        public bool IsCreateInstance => (Flags & GenesyNavigationItemFlags.CreateInstance) != 0;

        #endregion

        #region IGenesyCostant

        public bool IsCostant()
        {
            // Any value mode, a loop mode, a non-constant filter or a non-constant argument makes
            // the step non-constant before its type is considered.
            if (ValueMode != GenesyNavigationValueMode.None)
                return false;

            if (ItemMode == GenesyNavigationItemMode.Loop)
                return false;
            if (Filter != null && !Filter.IsCostant())
                return false;

            if (Arguments != null)
                if (!Arguments.All(a => a.Expression.IsCostant()))
                    return false;

            // Parent, Any and Variable steps are never constant, while This and Specific are. Any
            // other type, Base included, throws NotSupportedException.
            switch (ItemType)
            {
                case GenesyNavigationItemType.Parent:
                case GenesyNavigationItemType.Any:
                case GenesyNavigationItemType.Variable:
                    return false;
                case GenesyNavigationItemType.This:
                case GenesyNavigationItemType.Specific:
                    return true;
                default:
                    throw new NotSupportedException();
            }
        }

        #endregion
    }
}
