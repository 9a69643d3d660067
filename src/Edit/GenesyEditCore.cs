/*
 * Answers editor questions about a parsed Genesy document: which parse node or instruction lies at
 * a text position, which container encloses an element, what type an expression or navigation path
 * has, and which variables are visible at a point. Document elements form one tree through Parent
 * links, and blocks and owned items also lead to their owners. The parse tree of DeriveNode
 * objects carries those elements in Tag. The helpers here walk both trees upward or through
 * earlier siblings. Type questions go through GetElementType, which dispatches by expression or
 * reference kind and calls back into GetVariables and GetVariableType; a per-thread stack of names
 * being resolved holds that recursion back. GetEditElement maps a document element onto the
 * edit-element tree by replaying GetEditSequence from the root.
 */
using System;   
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography; 
using System.Threading;
using Talnovia.ServiceModel;
using ParserNet;
using Genesy.Core.Expression;


namespace Genesy.Core.Edit
{
    /// <summary>
    /// All members are static; the shared state lives in the static fields below, so callers need
    /// no instance.
    /// </summary>
    public static class GenesyEditCore
    {
        /// <summary>
        /// Records which pairs of context element and variable name are being typed on this thread.
        /// GetVariableType pushes a pair before resolving and pops it in finally, and if the pair
        /// is already present the nested lookup returns null instead of recursing without end.
        /// </summary>
        [ThreadStatic]
        private static List<VariableResolveItem> _variableResolveStack; 

        private static AsyncLocal<Genesy.Lex.SimpleLexScanner> _lexScanner = new AsyncLocal<Genesy.Lex.SimpleLexScanner>();

        /// <summary>
        /// Fingerprints the set of defines in a document. In parse-tree order, each define adds its
        /// static identifier, if any, and then the symbol ids of its parse node and every ancestor,
        /// one define per line. The MD5 of that text is returned as 32 uppercase hex digits.
        /// Adding, removing, renaming or reordering a define, or moving it under a different
        /// grammar path, changes the result; edits that leave every define's name and ancestor
        /// symbol chain unchanged do not.
        /// </summary>
        public static string CalculateDefinesHash(
            GenesyDocument document)
        {
            var text = new StringBuilder();
            // DescendantsOfType walks the tree depth first and skips the root node itself, so the
            // lines follow the order of Children in the parse tree.
            foreach (var define in DescendantsOfType<GenesyDefine>(document.ParseNode))
            {
                // A define with no static name adds nothing here but still adds its symbol path.
                if (!string.IsNullOrEmpty(define.Identifier.Static))
                {
                    text.Append(define.Identifier.Static);
                }
                ParserNet.DeriveNode node = define.ParseNode;
                while (node != null)
                {
                    // Example: a define named Foo, whose node has symbol 7 under parents with
                    // symbols 3 and 1, contributes Foo\7\3\1; the walk stops after the root, whose
                    // Parent is null.
                    text.Append('\\').Append(node.SymbolId);
                    node = node.Parent;
                }
                // Ending each entry with a line break keeps the boundaries between defines in the
                // hashed text.
                text.AppendLine();
            }
            return CalculateMD5(text.ToString());
        }

        private static string CalculateMD5(string text)
        {
            var textBytes = System.Text.Encoding.ASCII.GetBytes(text);
            // MD5 yields 16 bytes, which become the 32-character hex string below.
            var hashBytes = MD5.Create().ComputeHash(textBytes);
            return ByteArrayToHexString(hashBytes);
        }

        private static string ByteArrayToHexString(byte[] value)
        {
            var strBuilder = new StringBuilder();
            for (var i = 0; i < value.Length; i++)
            {
                // ToString("x") prints a byte without a leading zero, so PadLeft keeps two digits
                // per byte: 10 becomes "a", then "0a", and after ToUpper "0A".
                strBuilder.Append(value[i].ToString("x").PadLeft(2, '0'));
            }
            return strBuilder.ToString().ToUpper();
        }

        /// <summary>
        /// Returns true when container is element itself or one of its ancestors reached through
        /// Parent links; a null element gives false. Owner links are not followed, so an owned
        /// element with no Parent counts as inside a container only if its Parent chain leads
        /// there.
        /// </summary>
        public static bool IsAncestorOrSefOf(
            GenesyContainer container,
            GenesyElement element)
        {
            GenesyElement cur = element;
            while (cur != null)
            {
                if (cur == container)
                {
                    return true;
                }
                cur = cur.Parent;
            }
            return false;
        }

        /// <summary>
        /// Finds the enclosing container for any parsable item. Elements are handled directly,
        /// owned items start from their owner, and anything else gives null.
        /// </summary>
        public static GenesyContainer GetParentContainer(
            IGenesyParsable element)
        {
            if (element is GenesyElement)
            {
                return GetParentContainer(
                    element as GenesyElement);
            }
            if (element is IGenesyOwned)
            {
                return GetParentContainer(
                    (element as IGenesyOwned).Owner);
            }
            return null;
        }

        /// <summary>
        /// Walks upward from element itself and stops at the first node that opens a scope: a block
        /// that belongs to an expression, or a define, on, function, enter, filter, transform or
        /// environment declaration. A block without an owning expression is passed through like any
        /// other element. Reaching the root with no match gives null, and passing a define returns
        /// that same define.
        /// </summary>
        public static GenesyContainer GetParentContainer(GenesyElement element)
        {
            var elem = element;
            while (elem != null)
            {
                if (elem is GenesyBlock && (elem as GenesyBlock).OwnerExpression != null)
                {
                    return elem as GenesyBlock;
                }
                else if (elem is GenesyDefine || elem is GenesyOn ||
                        elem is GenesyFunction || elem is GenesyEnter ||
                        elem is GenesyFilter || 
                        elem is GenesyTransform || elem is GenesyEnvironmentDeclaration)
                {
                    return elem as GenesyContainer;
                }
                elem = elem.Parent;
            }
            return null;
        }

        /// <summary>
        /// Reduces a parsable item to the element that carries it: the item itself when it is an
        /// element, its owner when it is owned, and null otherwise. GetVariables and the cast
        /// typing use this to turn NodeEditContext.Element into a starting point for
        /// GetPrecedingsOrSelf.
        /// </summary>
        public static GenesyElement GetElement(
            IGenesyParsable item)
        {
            if (item is GenesyElement)
            {
                return item as GenesyElement;
            }
            else if (item is IGenesyOwned)
            {
                return (item as IGenesyOwned).Owner;
            }
            return null;
        }       

        /// <summary>
        /// Returns the input location of an in statement when its source parameter is a literal,
        /// with relative file paths resolved. A computed parameter gives null, and GetVariables
        /// then treats the input as one it cannot load while editing.
        /// </summary>
        public static string GetStaticInputSettings(GenesyIn inElement)
        {
            var staticParameter = inElement.SourceModuleParameter as GenesyLiteralExpression;
            if(staticParameter == null)
            {
                return null;
            }
            // Value.ToString() turns any literal, not only a string, into the setting text.
            var value = staticParameter.Value.ToString();
            // Relative paths for the "file" source are resolved against the folder of the document
            // that contains the input, so a document at C:\a\b.gen with "x.txt" gives C:\a\x.txt.
            if (inElement.SourceModule == "file" && !Path.IsPathRooted(value))
            {                
                var dirname = Path.GetDirectoryName(
                    GetDocument(inElement).FileName);
                // A root directory such as C:\ already ends with the separator, so the separator
                // is added only when it is missing; this gives C:\x.txt rather than C:\\x.txt.
                if (!dirname.EndsWith(Path.DirectorySeparatorChar))
                {
                    dirname = dirname + Path.DirectorySeparatorChar;
                }
                value = dirname + value;
            }
            return value;
        }


        /// <summary>
        /// Entry point for any language element: elements climb directly, owned items climb from
        /// their owner, and anything else gives null.
        /// </summary>
        public static GenesyDocument GetDocument(Genesy.Nodes.ILanguageElement element)
        {
            if(element is GenesyElement)
            {
                return GetDocument(element as GenesyElement);
            }
            else if(element is IGenesyOwned)
            {
                return GetDocument((element as IGenesyOwned).Owner);
            }
            return null;
        }
        /// <summary>
        /// Climbs Parent links until a GenesyDocument is reached; where an element has no Parent
        /// but is owned, the climb jumps to its owner. The loop ends only at a document, so callers
        /// pass elements that belong to one.
        /// </summary>
        public static GenesyDocument GetDocument(GenesyElement element)
        {
            var elem = element;
            while(!(elem is GenesyDocument))
            {                
                // An owned element with no Parent continues the climb through its owner, reaching
                // the tree that holds that owner.
                if (elem.Parent == null && elem is IGenesyOwned)
                {
                    elem = (elem as IGenesyOwned).Owner;
                }
                else
                {
                    elem = elem.Parent;
                }
            }
            return elem as GenesyDocument;
        }
        /// <summary>
        /// Position of element in its parent's Content, or -1 for an element without a parent;
        /// GetPrecedingsOrSelf uses -1 to yield the element alone.
        /// </summary>
        public static int GetChildIndex(GenesyElement element)
        {
            var parent = element.Parent;
            if (parent != null)
            {
                return parent.Content.IndexOf(element);
            }
            return -1;
        }
        /// <summary>
        /// Lists the declarations visible directly at an element's level, looking through control
        /// flow. Children of if, foreach, while and switch are flattened in place, recursively.
        /// Define, on, function, enter, filter, transform, property and alias items are yielded,
        /// and everything else is dropped. Content comes from a container's Content or from a
        /// local-element container's LocalElements; other elements yield nothing. The result is
        /// lazy and walks the tree again on each enumeration.
        /// </summary>
        public static IEnumerable<GenesyElement> GetStaticChildren(
            GenesyElement element)
        {
            var content = Enumerable.Empty<GenesyElement>();
            if (element is GenesyContainer)
            {
                content = ((GenesyContainer)element).Content;
            }
            else if (element is IGenesyLocalElementContainer)
            {
                content = ((IGenesyLocalElementContainer)element).LocalElements();
            }           
            foreach(var item in content)
            {
                // Example: a define inside an if inside a while is yielded as if it were a direct
                // child. A define nested inside another define is not, because only control-flow
                // items are descended into.
                if (item is GenesyIf || item is GenesyForeach ||
                   item is GenesyWhile || item is GenesySwitch)
                {
                    foreach(var child in GetStaticChildren(item))
                    {
                        yield return child;
                    }
                }
                else if (item is GenesyDefine || item is GenesyOn ||
                    item is GenesyFunction || item is GenesyEnter ||
                    item is GenesyFilter || item is GenesyTransform ||
                    item is GenesyProperty || item is GenesyAlias)
                {
                    yield return item;
                }
            }            
        }

        /// <summary>
        /// Builds the path from the document down to start as the list that GetEditElement replays.
        /// It holds each enclosing define, on, function, enter, filter or transform, and, for each
        /// block owned by an expression, that expression, ordered outermost first. Start itself is
        /// included when it qualifies.
        /// </summary>
        public static IEnumerable<IGenesyParsable> GetEditSequence(GenesyElement start)
        {
            var items = new List<IGenesyParsable>();
            var cur = start;
            while (cur != null)
            {
                if (cur is GenesyDefine || cur is GenesyOn ||
                    cur is GenesyFunction || cur is GenesyEnter ||
                    cur is GenesyFilter || cur is GenesyTransform)
                {
                    // Inserting at the front while climbing reverses the order: for a block owned
                    // by expression E inside on B inside define A, the climb meets E, then B, then
                    // A, and the list reads A, B, E.
                    items.Insert(0, cur);
                }
                else
                {
                    var block = cur as GenesyBlock;
                    if(block != null)
                    {
                        var parentExpr = block.OwnerExpression;
                        if(parentExpr != null)
                        {
                            // The owning expression is recorded rather than the block, because
                            // GetEditElement derives the block's edit element from that
                            // expression's type.
                            items.Insert(0, parentExpr);
                        }
                    }
                }
                cur = cur.Parent;                					
            }
            return items;
        }		

        /// <summary>
        /// Yields the element, then its earlier siblings from nearest to farthest, then does the
        /// same one level up, so each ancestor appears followed by its own earlier siblings.
        /// GetVariables relies on this nearest-first order for shadowing, because the first
        /// declaration it meets for a name wins.
        /// </summary>
        public static IEnumerable<GenesyElement> GetPrecedingsOrSelf(GenesyElement element)
        {
            var curElement = element;
            while (curElement != null)
            {
                var index = GetChildIndex(curElement);
                if (index != -1)
                {
                    // Example: for c in P = [a, b, c], where P sits in a root D = [x, P], the
                    // sequence is c, b, a, P, x, D.
                    for (var i = index; i >= 0; i--)
                    {
                        yield return curElement.Parent.Content[i];
                    }
                }
                else
                {
                    // An element without a parent is yielded alone, since it has no siblings to
                    // list.
                    yield return curElement;
                }
                // A block climbs through its Owner rather than its Parent, so the walk continues
                // from the element that owns the block.
                if (curElement is GenesyBlock)
                {
                    curElement = (curElement as GenesyBlock).Owner;
                }
                else
                {
                    curElement = curElement.Parent;
                }
            }
        }

        /// <summary>
        /// Position of node in its parent's Children, or -1 at the root.
        /// </summary>
        public static int GetChildIndex(DeriveNode node)
        {
            var parent = node.Parent;
            if (parent != null)
            {
                return parent.Children.IndexOf(node);
            }
            return -1;
        }

        /// <summary>
        /// Returns the Tag of the nearest node whose Tag is a T, starting with node itself and
        /// climbing through parents. If no node matches it returns default(T), which is null for
        /// reference types.
        /// </summary>
        public static T GetElement<T>(DeriveNode node)
        {
            var cur = node;
            while (cur != null)
            {
                if (cur.Tag is T)
                {
                    return (T)cur.Tag;
                }
                cur = cur.Parent;
            }
            return default(T);
        }

        /// <summary>
        /// Returns every descendant tag of type T in depth-first order, without node's own tag. A
        /// matching node is still searched below, so nested matches are all returned;
        /// GetNodesWithTag instead stops at the first match on each branch.
        /// </summary>
        public static IEnumerable<T> DescendantsOfType<T>(DeriveNode node)
        {
            foreach (var childNode in
                node.Children)
            {
                if (childNode.Tag is T)
                {
                    yield return (T)childNode.Tag;
                }
                foreach (var descendant in
                    DescendantsOfType<T>(childNode))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Yields node first, then each ancestor up to the root.
        /// </summary>
        public static IEnumerable<DeriveNode> GetParents(DeriveNode node)
        {
            var curNode = node;
            while (curNode != null)
            {
                yield return curNode;
                curNode = curNode.Parent;
            }
        }

        /// <summary>
        /// Same walk as the element version, on the parse tree: node, then its earlier siblings
        /// nearest first, then the same one level up, with the root yielded alone. GetInstructionAt
        /// uses it to find the closest Instruction node at or before a line.
        /// </summary>
        public static IEnumerable<DeriveNode> GetPrecedingsOrSelf(
            DeriveNode node)
        {
            var curNode = node;
            while (curNode != null)
            {
                var index = GetChildIndex(curNode);
                if (index != -1)
                {
                    for (var i = index; i >= 0; i--)
                    {
                        yield return curNode.Parent.Children[i];
                    }
                }
                else
                {
                    yield return curNode;
                }
                curNode = curNode.Parent;
            }
        }

        /// <summary>
        /// Takes the deepest node on the line and walks back to the nearest Instruction node;
        /// its first child is treated as the instruction.
        /// </summary>
        public static GenesyInstruction GetInstructionAt(
            ParserNet.DeriveNode rootNode, int line)
        {
            // The search starts from the deepest node on the line. If no child covers the line,
            // GetNodeAt returns rootNode itself and the search starts there; finding no
            // Instruction node gives null.
            var statement = GetPrecedingsOrSelf(GetNodeAt(rootNode, line))
                .FirstOrDefault(a => a.SymbolId == (int)GenesySymbol.Instruction);
            if (statement != null)
            {
                // The instruction runs from the start of the Instruction node to the end computed
                // for its first child, and that end can lie beyond the child's own text.
                return new GenesyInstruction
                {
                    Node = statement.Children[0],
                    StartPosition = statement.TextStart,
                    EndPosition = GetInstructionEnd(statement.Children[0])
                };
            }
            return null;
        }

        /// <summary>
        /// An element that extends its own range reports its end through GetExtension; otherwise
        /// the end of the node's text is used.
        /// </summary>
        public static TextPositionInfo GetInstructionEnd(ParserNet.DeriveNode node)
        {
            var container = node.Tag as IGenesyElementExtension;
            if(container != null)
            {
                return container.GetExtension();
            }            
            return node.TextEnd;
        }

        /// <summary>
        /// Finds the deepest node that contains both the line and the column, searching from depth
        /// 0; rootNode is returned when no child matches.
        /// </summary>
        public static ParserNet.DeriveNode GetNodeAt(ParserNet.DeriveNode rootNode, 
            int line, int col)
        {
            int _foundDeep;
            return GetNodeAt(rootNode, line, col, 0, out _foundDeep);
        }

        /// <summary>
        /// Finds the deepest node whose text covers the line, whatever the column.
        /// </summary>
        public static ParserNet.DeriveNode GetNodeAt(ParserNet.DeriveNode rootNode,
           int line)
        {
            int _foundDeep;
            return GetNodeAt(rootNode, line, 0, out _foundDeep);
        }

        /// <summary>
        /// Recursively picks the deepest node covering line. Each child whose start and end lines
        /// include it is searched, and the result with the greatest depth wins; ties keep the
        /// earlier child because the comparison is strict. If no child matches, node itself is
        /// returned with foundDeep equal to deep.
        /// </summary>
        private static ParserNet.DeriveNode GetNodeAt(ParserNet.DeriveNode node, 
            int line, int deep, out int foundDeep)
        {
            var _foundDeep = -1;
            var _node = node;
            foundDeep = deep;
            foreach (var childNode in
                node.Children)
            {               
                if (line >= childNode.TextStart.LineIndex &&
                    line <= childNode.TextEnd.LineIndex)
                {
                    var _subfoundDeep = -1;
                    var _foundNode = GetNodeAt(childNode, line, deep + 1, 
                        out _subfoundDeep);
                    if (_foundNode != null && _subfoundDeep > _foundDeep)
                    {
                        foundDeep = _subfoundDeep;
                        _foundDeep = _subfoundDeep;
                        _node = _foundNode;
                    }
                }
            }
            return _node;
        }

        /// <summary>
        /// Works like the line-only search, but a child counts only if the position falls inside
        /// it. A child on a single line must also contain col, inclusive at both ends, while a
        /// child spanning several lines accepts any column on any of its lines.
        /// </summary>
        private static ParserNet.DeriveNode GetNodeAt(ParserNet.DeriveNode node,
            int line, int col, int deep, out int foundDeep)
        {
            var _foundDeep = -1;
            var _node = node;
            foundDeep = deep;
            foreach (var childNode in
                node.Children)
            {
                var _inRange = false;
                if (line >= childNode.TextStart.LineIndex &&
                    line <= childNode.TextEnd.LineIndex)
                {                     
                    if (line == childNode.TextStart.LineIndex &&
                        line == childNode.TextEnd.LineIndex)
                    {
                        if (col >= childNode.TextStart.LineColumnIndex &&
                            col <= childNode.TextEnd.LineColumnIndex)
                        {
                            _inRange = true;
                        }
                    }
                    else
                    {
                        _inRange = true;
                    }
                }
                if (_inRange)
                {
                    var _subfoundDeep = -1;
                    var _foundNode = GetNodeAt(childNode, line, col, deep + 1, 
                        out _subfoundDeep);
                    if (_foundNode != null && _subfoundDeep > _foundDeep)
                    {
                        foundDeep = _subfoundDeep;
                        _foundDeep = _subfoundDeep;
                        _node = _foundNode;
                    }
                }
            }
            return _node;
        }

        /// <summary>
        /// Yields the tags of the topmost nodes whose Tag is a T, node itself included. Once a node
        /// matches, its subtree is not searched, so T elements nested inside a match are not
        /// returned.
        /// </summary>
        public static IEnumerable<T> GetNodesWithTag<T>(ParserNet.DeriveNode node)
            where T : class
        {
            if (node.Tag is T)
            {
                yield return node.Tag as T;
            }
            else
            {
                foreach (var childNode in
                    node.Children)
                {
                    foreach (var item in
                        GetNodesWithTag<T>(childNode))
                    {
                        yield return item;
                    }
                }
            }
        }

        /// <summary>
        /// Types a parsable item: expressions and references are typed directly, expression
        /// elements by the expression they wrap, and anything else gives null.
        /// </summary>
        public static Genesy.Nodes.INodeEditElement GetElementType(
            NodeEditContext context,
            IGenesyParsable element)
        {
            if(element is GenesyExpression)
            {
                return GetElementType(context, element as GenesyExpression);
            }
            else if(element is GenesyReference)
            {
                return GetElementType(context, element as GenesyReference);
            }
            else if(element is GenesyExpressionElement)
            {
                return GetElementType(context, (element as GenesyExpressionElement).Expression);
            }
            return null;
        }

        /// <summary>
        /// Infers the edit-element type of an expression, resolving the built-in names Boolean,
        /// String, Integer and Real through the context's edit element. Kinds not handled below,
        /// and cases that fall through every branch, give null.
        /// </summary>
        public static Genesy.Nodes.INodeEditElement GetElementType(
            NodeEditContext context,
            GenesyExpression expression)
        {
            // Unary expressions are typed Boolean, together with boolean and type-check
            // expressions, whatever their operand.
            if (expression is GenesyBooleanExpression ||
               expression is GenesyUnaryExpression ||
               expression is GenesyTypeCheckExpression)
            {
                return context.EditElement.ResolveReference(context, "Boolean");
            }
            else if (expression is GenesyCastExpression)
            {
                var cast = expression as GenesyCastExpression;
                // With the Base flag set, the cast takes the target type of the nearest transform
                // at or before the context element; without such a transform the method returns
                // null.
                if ((cast.Mode & GenesyCastMode.Base) > 0)
                {
                    var transform = GetPrecedingsOrSelf(GetElement(context.Element)).OfType<GenesyTransform>().FirstOrDefault();
                    if (transform != null)
                    {
                        return GetElementType(context, transform.Target);
                    }
                }
                else
                {
                    // Otherwise an explicit TargetType is preferred, and the cast's target
                    // expression is typed only when TargetType is absent.
                    if (cast.TargetType != null)
                    {
                        return GetElementType(context, cast.TargetType);
                    }
                    else
                    {
                        return GetElementType(context, cast.Target);
                    }
                }
            }
            else if (expression is GenesyMathExpression)
            {
                // Arithmetic takes the type of its left operand, so 1 + 2.5 is typed Integer and
                // 2.5 + 1 Real.
                return GetElementType(context, (expression as GenesyMathExpression).Left);
            }
            else if (expression is GenesyMapExpression)
            {
                var map = expression as GenesyMapExpression;
                Genesy.Nodes.INodeEditElement commonType = null;
                foreach (var element in map.Elements)
                {
                    var type = GetElementType(context, element.Destination);
                    // Trace with destinations typed X, X, Y: commonType becomes X, stays X, then Y
                    // differs and the result is null. A null type before any non-null one is
                    // passed over, while a null type after one makes the result null; an empty map
                    // gives null.
                    if (commonType == null)
                    {
                        commonType = type;
                    }
                    else if (commonType != type)
                    {
                        commonType = null;
                        break;
                    }
                }
                return commonType;
            }
            else if (expression is GenesyAssignmentExpression)
            {
                // An assignment has the type of its right-hand side.
                return GetElementType(context, (expression as GenesyAssignmentExpression).Right);
            }
            else if (expression is GenesyLiteralExpression)
            {
                var lit = expression as GenesyLiteralExpression;
                var value = lit.Value;
                // Literals are typed by the runtime type of their value: char and string become
                // String, every integral type Integer, decimal, float and double Real, and bool
                // Boolean. A null value, or any other value, gives null.
                if (value == null)
                {
                    return null;
                }
                else if (value is string || value is char)
                {
                    return context.EditElement.ResolveReference(context, "String");
                }
                else if (value is short || value is int || value is long ||
                       value is byte || value is ushort || value is uint ||
                       value is ulong || value is sbyte)
                {
                    return context.EditElement.ResolveReference(context, "Integer");
                }
                else if (value is decimal || value is float || value is double)
                {
                    return context.EditElement.ResolveReference(context, "Real");
                }
                else if (value is bool)
                {
                    return context.EditElement.ResolveReference(context, "Boolean");
                }
            }
            else if (expression is GenesyReferenceExpression)
            {
                return GetElementType(context, (expression as GenesyReferenceExpression).Reference);
            }
            else if (expression is GenesyGroupExpression)
            {
                var group = expression as GenesyGroupExpression;
                // Only a group of exactly one expression takes that expression's type; empty
                // groups and groups of several expressions give null.
                if (group.Expressions != null && group.Expressions.Length == 1)
                {
                    return GetElementType(context, group.Expressions[0]);
                }
            }
            return null;
        }

        /// <summary>
        /// Dispatches by reference kind. Simple and navigation references are resolved through edit
        /// elements, define and variable references go through GetReferenceType, and other kinds
        /// give null.
        /// </summary>
        public static Genesy.Nodes.INodeEditElement GetElementType(
            NodeEditContext context,
            GenesyReference reference)
        {
            if(reference is GenesySimpleReference)
            {
                return GetElementType(context, reference as GenesySimpleReference);
            }
            else if(reference is GenesyNavigationReference)
            {
                return GetElementType(context, reference as GenesyNavigationReference);
            }
            else if(reference is GenesyDefineReference)
            {
                return GetReferenceType(context, reference as GenesyDefineReference);
            }            
            else if(reference is GenesyVariableReference)
            {
                return GetReferenceType(context, reference as GenesyVariableReference);
            }
            return null;
        }

        /// <summary>
        /// Looks a name up from the context's edit element and expands aliases. A missing edit
        /// element or reference logs a warning and gives null.
        /// </summary>
        public static Genesy.Nodes.INodeEditElement GetElementType(NodeEditContext context, 
            GenesySimpleReference reference)
        {
            if(context.EditElement == null)
            {
                Services.Log.Warning(
                    String.Format(
                        "Empty edit element in  context '{0}'",
                        context));
                return null;
            }
            if (reference == null)
            {
                Services.Log.Warning(
                    String.Format(
                        "Empty reference in GetElementType '{0}'",
                        context));
                return null;
            }
            // ResolveReference finds the name relative to the current edit element; if the result
            // is an alias, ProcessElement replaces it with the type of the alias expression.
            var element = context.EditElement.ResolveReference(context, reference.Identifier.Static);
            return ProcessElement(context, element);            
        }

        /// <summary>
        /// Builds one edit element that stands for a group of candidates. A null or empty list
        /// gives null, a single candidate is returned as it is, and otherwise a new child of parent
        /// holds only the components all candidates share. Example: components {x, y, z} and {y, z}
        /// give a new element with y and z; candidates with no components in common give an element
        /// with none.
        /// </summary>
        public static GenesyEditElement GetCommonMatch(
            GenesyEditElement parent,
            IEnumerable<GenesyEditElement> list)
        {
            if (list == null || !list.Any())
            {
                return null;
            }
            // The first candidate's components seed the intersection; intersecting with that same
            // candidate again in the loop leaves them unchanged.
            var intersect = list.First().Components.ToArray();
            if(list.Count() == 1)
            {
                return list.First();
            }
            foreach (var item in list)
            {
                // Intersect keeps each shared component once, in the order of the seed.
                intersect = intersect.Intersect(item.Components).ToArray();
            }
            var elem = new GenesyEditElement(parent);
            foreach (var el in intersect)
            {
                elem.AddComponent(el);
            }
            return elem;
        }
        /// <summary>
        /// Types a navigation path step by step, with each step moving the current edit element.
        /// The result is the element reached after the last step, or null once a step finds
        /// nothing. Only a copy of the context is changed, so the caller's context stays as it was.
        /// </summary>
        public static Genesy.Nodes.INodeEditElement GetElementType(
            NodeEditContext context,
            GenesyNavigationReference reference)
        {
            var _context = new NodeEditContext
            {
                EditElement = context.EditElement,
                Element = context.Element,
                Root = context.Root
              };
            // itemIndex counts completed steps. The first named step resolves the name from the
            // context; later ones look it up among children unless they name a type.
            var itemIndex = 0;
            foreach (var item in reference.Path)
            {
                // gitem is null when the current element is not a GenesyEditElement, which limits
                // the Any and filtering cases below.
                var gitem = _context.EditElement as GenesyEditElement;
                switch (item.ItemType)
                {
                    case GenesyNavigationItemType.Variable:
                        // A variable step restarts from that variable's type, as seen from the
                        // current context element.
                        _context.EditElement = GetVariableType(_context, item.Identifier);
                        break;
                    case GenesyNavigationItemType.Any:
                        // Any moves to the declared content type if there is one, and otherwise to
                        // the common match of all children.
                        if (_context.EditElement.ContentType != null)
                        {
                            _context.EditElement = _context.EditElement.ContentType;
                        }
                        else if(gitem != null)
                        {
                            _context.EditElement = GetCommonMatch(gitem, gitem.Elements());
                        }
                        break;
                    case GenesyNavigationItemType.Parent:
                        _context.EditElement = _context.EditElement.Parent;                       
                        break;
                    case GenesyNavigationItemType.Specific:
                        // A single name that is not negated is a direct lookup; anything else,
                        // meaning several groups, several elements or a negation, filters the
                        // children.
                        if (item.Groups.Length == 1 && item.Groups[0].Elements.Length == 1 &&
                            !item.Groups[0].Elements[0].NotMode)
                        {                            
                            var subitem = item.Groups[0].Elements[0];
                            var name = subitem.Identifier.Static;
                            if (!string.IsNullOrEmpty(name))
                            {
                                // node.value with arguments takes the value type of the first
                                // argument's type. The argument is typed in the caller's original
                                // context, not in the one the path has moved to.
                                if (name == "node.value" && item.Arguments != null && item.Arguments.Length > 0)
                                {
                                    Genesy.Nodes.INodeEditElement valueType = GetElementType(context, item.Arguments[0].Expression);
                                    if (valueType != null)
                                    {
                                        _context.EditElement = valueType.ValueType;
                                    }
                                }
                                else
                                {
                                    if (_context.EditElement == null)
                                    {
                                        // continue skips the rest of this iteration, including
                                        // ValueMode handling and the itemIndex increment, so the
                                        // path stays at null and later steps see itemIndex
                                        // unchanged.
                                        continue;
                                    }
                                    // The first step, or a step marked as a type name, uses
                                    // ResolveReference; later steps use FindChild on the current
                                    // element. For a two-step path, the first name is resolved
                                    // from the context and the second is looked up among the
                                    // first's children.
                                    if (itemIndex == 0 || subitem.ElementType == GenesySpecificElementType.TypeName)
                                    {
                                        _context.EditElement = _context.EditElement.ResolveReference(
                                            _context, name);
                                    }
                                    else
                                    {
                                        _context.EditElement = _context.EditElement.FindChild(
                                            name);
                                    }
                                }
                            }
                        }
                        else if(gitem != null)
                        {
                            // Filtering tests every child against every specific item that has a
                            // name, and each test that passes adds the child, so a child can be
                            // added more than once.
                            var list = new List<GenesyEditElement>();
                            foreach (var element in gitem.Elements())
                            {
                                foreach (var grp in item.Groups)
                                {
                                    foreach (var specific in grp.Elements)
                                    {
                                        if (!string.IsNullOrEmpty(specific.Identifier.Static))
                                        {
                                            if (specific.ElementType == GenesySpecificElementType.Name)
                                            {
                                                // Name test: an equal name when not negated, a
                                                // different name when negated. Example: a negated
                                                // name b adds a and c from children a, b, c.
                                                if (specific.NotMode &&
                                                    element.Name != specific.Identifier.Static
                                                    || !specific.NotMode
                                                    && element.Name == specific.Identifier.Static)
                                                {
                                                    list.Add(element);
                                                }
                                            }
                                            else
                                            {
                                                // Type test: the child lists the type among its
                                                // Types when not negated, or lacks it when negated.
                                                if (element.Types.Any(a => a == specific.Identifier.Static) && specific.NotMode == false)
                                                {
                                                    list.Add(element);
                                                }
                                                else if (!element.Types.Any(a => a == specific.Identifier.Static) && specific.NotMode == true)
                                                {
                                                    list.Add(element);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // The matches are merged into one element holding their shared
                            // components; no match gives null.
                            _context.EditElement = GetCommonMatch(gitem, list);
                        }
                        else
                        {
                            // Filtering needs a GenesyEditElement to list children, so any other
                            // current element ends the path at null.
                            _context.EditElement = null;
                        }
                        break;
                    case GenesyNavigationItemType.This:
                        // no change makes the context the same
                        break;
                    case GenesyNavigationItemType.Unspecified:
                        // no change makes the context the same
                        break;
                }
                // A value-mode step moves to the element's value type when it has one, and keeps
                // the element otherwise.
                if (item.ValueMode == GenesyNavigationValueMode.Value &&
                   _context.EditElement != null && _context.EditElement.ValueType != null)
                {
                    _context.EditElement = _context.EditElement.ValueType;
                }
                // Aliases are expanded after every step. The cast requires each step to produce a
                // GenesyEditElement or null.
                var geditType = (GenesyEditElement)ProcessElement(_context, _context.EditElement);
                _context.EditElement = geditType;
                if (geditType != null)
                {
                    // Element follows the main define of the new edit element, so the next step's
                    // lookups and variable resolution start from that define. If the step gives
                    // null, the previous Element is kept.
                    _context.Element = geditType.MainDefine;
                }
                itemIndex++;
            }
            return _context.EditElement;       
        }

        /// <summary>
        /// Expands an alias edit element into the type of its alias expression, taking the first
        /// component as the GenesyAlias; other elements pass through unchanged. The alias
        /// expression can name another alias, so the expansion can repeat through GetElementType.
        /// </summary>
        private static Genesy.Nodes.INodeEditElement ProcessElement(NodeEditContext context,
            Genesy.Nodes.INodeEditElement element)
        {
            var gedit = element as GenesyEditElement;
            if (gedit != null)
            {
                if (gedit.IsAlias)
                {
                    var alias = gedit.Components.First() as GenesyAlias;
                    return GetElementType(context, alias.Expression);
                }
            }
            return element;
        }
        /// <summary>
        /// Types a define reference as a new edit element under the context's edit element, with
        /// the referenced define as its only component. The cast requires context.EditElement to be
        /// a GenesyEditElement or null.
        /// </summary>
        public static GenesyEditElement GetReferenceType(
            NodeEditContext context,
            GenesyDefineReference reference)
        {
            var elem = new GenesyEditElement((GenesyEditElement)context.EditElement);
            elem.AddComponent(reference.Element);
            return elem;
        }

        /// <summary>
        /// Variable references are typed by name through GetVariableType, which guards against
        /// re-entry.
        /// </summary>
        public static Genesy.Nodes.INodeEditElement GetReferenceType(
            NodeEditContext context,
            GenesyVariableReference reference)
        {
            return GetVariableType(context, reference.Identifier);
        }

        /// <summary>
        /// Maps a document element onto the edit-element tree by replaying GetEditSequence from
        /// root. Named containers are matched by name among children. Global or local defines not
        /// found as children are resolved by name and instanced under the current element.
        /// Expression-owned blocks take an instance of their expression's type. A named step that
        /// finds nothing gives null, or, with allowPartial, the deepest element reached so far
        /// after a logged warning.
        /// </summary>
        public static Genesy.Nodes.INodeEditElement GetEditElement(
            Genesy.Nodes.INodeEditElement root,
            GenesyElement element,
            bool allowPartial)
        {

            var cur = root;            
            foreach (var item in GetEditSequence(element))
            {
                string identifier = null;
                var expr = item as GenesyExpression;
                if (expr != null)
                {
                    // The expression is typed with the current position as its edit element and
                    // its owner as the context element.
                    GenesyEditElement expressionType = GetElementType(new NodeEditContext
                    {
                        Root = root,
                        Element = expr.Owner,
                        EditElement = cur
                    }, expr) as GenesyEditElement;

                    if (expressionType != null)
                    {
                        var refs = expr as GenesyReferenceExpression;
                        // A reference expression with a block gets a fresh instance of its type,
                        // created under the current element's parent, with the block added as a
                        // component; the walk continues inside that instance.
                        if (refs != null && refs.Block != null)
                        {
                            expressionType = expressionType.CreateInstance((GenesyEditElement)cur.Parent);
                            expressionType.AddComponent(refs.Block);
                            cur = expressionType;
                            continue;
                        }
                    }
                    // Any other expression moves the walk up to the current element's parent
                    // instead.
                    cur = cur.Parent;
                }
                else
                {
                    var named = item as IGenesyNamedElement;
                    if (named != null)
                    {
                        // Named elements are looked up by Name, and unnamed ones by their "H"
                        // string format.
                        identifier = named.Name.ToString();
                    }
                    else
                    {
                        identifier = ((GenesyElement)item).ToString("H", null);
                    }
                    // Items that yield no identifier are skipped, and the walk stays where it is.
                    if (string.IsNullOrEmpty(identifier))
                    {
                        continue;
                    }
                    var child = (GenesyEditElement)cur.FindChild(
                         identifier);
                    if (child == null)
                    {
                        var define = item as GenesyDefine;
                        if (define != null)
                        {
                            // Global and local defines are found by ResolveReference from the
                            // current element, and the result is instanced under it with this
                            // define added, so the new element carries both the resolved type and
                            // the define.
                            if (define.IsGlobal || define.IsLocal)
                            {
                                child = (GenesyEditElement)cur.ResolveReference(
                                    null, identifier);
                                if (child != null)
                                {
                                    child = child.CreateInstance((GenesyEditElement)cur);
                                    child.AddComponent(define);
                                }
                            }
                        }
                        // With allowPartial, the deepest match found so far is returned. Otherwise
                        // cur becomes null below and the loop stops.
                        if (child == null && allowPartial)
                        {
                            Services.Log.Warning(String.Format("Intellisense partial match, found in '{0}'", cur.Name));
                            return cur;
                        }
                    }
                    cur = child;
                }
                if(cur == null)
                {
                    break;
                }
            }
            return cur;
        }

        /// <summary>
        /// Returns the type of the nearest variable called name that is visible from the context
        /// element. It returns null if there is no such variable, if the variable has no type, or
        /// if the same element and name are already being resolved further up this thread's call
        /// chain.
        /// </summary>
        public static Genesy.Nodes.INodeEditElement GetVariableType(
            NodeEditContext context,
            string name)
        {
            // The stack is per thread, created on first use, so concurrent resolutions on other
            // threads neither see nor pop each other's entries.
            if (_variableResolveStack == null)
            {
                _variableResolveStack = new List<VariableResolveItem>();
            }
            // The match compares the context element and the name, not the whole context.
            // Resolving x from element E while x from E is already in progress returns null, which
            // stops cycles where a variable's type depends on itself.
            if (_variableResolveStack.Any(a => a.Context.Element == context.Element && a.Name == name))
            {
                return null;
            }
            // The pair is pushed before the lookup so that nested GetElementType calls made by
            // GetVariables can see it.
            _variableResolveStack.Add(
                new VariableResolveItem
                {
                    Context = context,
                    Name = name
                });
            try
            {               
                var resolveVar = GetVariables(context, name, true)
                    .Where(a => a.Name == name)
                    .FirstOrDefault();
                if (resolveVar != null)
                {
                    return resolveVar.Type;
                }
                return null;
            }
            finally
            {
                // Pushes and pops nest in call order, so the entry removed here is the one added
                // above, also when the lookup throws.
                _variableResolveStack.RemoveAt(_variableResolveStack.Count - 1);
            }
        }
        /// <summary>
        /// One entry of the per-thread resolve stack, matched by its name and its context's
        /// Element.
        /// </summary>
        public class VariableResolveItem
        {
            public string Name;
            public NodeEditContext Context;
        }

        /// <summary>
        /// Collects the variables visible at the context element, walking GetPrecedingsOrSelf
        /// nearest first and keeping the first declaration met for each name, so nearer
        /// declarations shadow farther ones. Names come from assignments, var, foreach, in and
        /// formal arguments. The reserved names this, in and out come from expression-owned blocks,
        /// defines, transforms, filters, on and enter. With a name given, the walk may stop once
        /// the name is found; with computeType, types are computed only for that name, or for every
        /// name when none is given.
        /// </summary>
        public static IEnumerable<GenesyEditVariable> GetVariables(
             NodeEditContext context,
             string name = null,
             bool computeType = false)
        {
            // Keyed by name; the ContainsKey and TryGetValue checks below decide whether an item
            // may add an entry or complete one.
            var variables = new Dictionary<string, GenesyEditVariable>();
            foreach (var item in GetPrecedingsOrSelf(GetElement(context.Element)))
            {
                // A named lookup stops early: without types, as soon as the name is known; with
                // types, once the name has a type. An entry still without a type lets the walk go
                // on, since a farther var, foreach, in or parameter can complete an entry that has
                // no Declaration.
                if (!string.IsNullOrEmpty(name))
                {
                    GenesyEditVariable _variable;
                    if (variables.TryGetValue(name, out _variable))
                    {
                        if (!computeType)
                        {
                            break;
                        }
                        else
                        if (_variable.Type != null)
                        {
                            break;
                        }
                    }
                }
                // subContext puts the declaring item in Element, so expressions inside a
                // declaration are typed from the declaration's own position. Some reserved names
                // below use the caller's context instead.
                var subContext = new NodeEditContext(context.Root,
                   item,
                   false);
                if (item is GenesyBlock)
                {
                    var block = (GenesyBlock)item;
                    // A block owned by an expression provides this, typed from that expression.
                    if (block.OwnerExpression != null && !variables.ContainsKey("this"))
                    {
                        var variable = new GenesyEditVariable
                        {
                            Declaration = block,
                            Name = "this",
                            VariableType = GenesyEditVariableType.Reserved
                        };
                        if (computeType)
                        {
                            if (string.IsNullOrEmpty(name) || variable.Name == name)
                            {
                                variable.Type = GetElementType(context, block.OwnerExpression);                              
                            }
                        }
                        variables["this"] = variable;
                    }
                }
                else if (item is GenesyExpressionElement)
                {
                    var expr = ((GenesyExpressionElement)item).Expression;
                    if (expr is GenesyAssignmentExpression)
                    {
                        var assgn = (GenesyAssignmentExpression)expr;
                        // An assignment introduces its left-hand name without a Declaration, typed
                        // from the assignment, which means from its right-hand side.
                        string leftIdentifier = assgn.LeftIdentifier();
                        if (!variables.ContainsKey(leftIdentifier))
                        {
                            var variable = new GenesyEditVariable
                            {
                                Name = leftIdentifier
                            };
                            if (computeType)
                            {
                                if (string.IsNullOrEmpty(name) || variable.Name == name)
                                {
                                    variable.Type = GetElementType(subContext, assgn);
                                }
                            }
                            variables[variable.Name] = variable;
                        }
                    }
                }
                else if (item is GenesyVar &&
                    !string.IsNullOrEmpty(((GenesyVar)item).Identifier))
                {
                    var lvar = (GenesyVar)item;
                    GenesyEditVariable variable;
                    // var may add a new entry or complete one made earlier in the walk without a
                    // Declaration. Example: a var declaring x with an integer initialiser is
                    // followed by an assignment of a string to x. A lookup after both first meets
                    // the assignment and adds x typed String. It then meets the var, which sets
                    // Declaration and VariableType and, when types are computed for x, replaces
                    // the type with Integer.
                    if (!variables.TryGetValue(lvar.Identifier, out variable) ||
                       variable.Declaration == null)
                    {
                       if(variable == null)
                        {
                            variable = new GenesyEditVariable
                            {
                                Name = lvar.Identifier
                            };
                            variables[variable.Name] = variable;
                        }
                        variable.VariableType = GenesyEditVariableType.Variable;
                        variable.Declaration = lvar;
                        if (computeType)
                        {
                            if(string.IsNullOrEmpty(name) || variable.Name == name)
                            {
                                // The initialiser is preferred over the declared type; with
                                // neither, the type is left as it was.
                                if (lvar.InitExpression != null)
                                {
                                    variable.Type = GetElementType(subContext, lvar.InitExpression);
                                }
                                else if (lvar.Type != null)
                                {
                                    variable.Type = GetElementType(subContext, lvar.Type);
                                }
                            }                            
                        }
                    }
                }
                else if (item is IGenesyParametricElement)
                {
                    // Formal arguments of a parametric element become parameter variables.
                    var param = (IGenesyParametricElement)item;
                    var formalArguments = param.GetFormalArguments();
                    // Like "this" below, the formal arguments count only inside their own function
                    // or define, not when it is merely an earlier sibling.
                    if (formalArguments != null && IsAncestorOrSefOf((GenesyContainer)item, GetElement(context.Element)))
                    {
                        foreach (var f in formalArguments)
                        {
                            GenesyEditVariable variable;
                            // Like var, a parameter may complete an entry that has no Declaration,
                            // for example a name first met as an assignment target inside the
                            // body.
                            if (!variables.TryGetValue(f.Name, out variable) ||
                                variable.Declaration == null)
                            {
                                if(variable == null)
                                {
                                    variable = new GenesyEditVariable
                                    {
                                        Name = f.Name
                                    };
                                    variables[variable.Name] = variable;
                                }
                                variable.VariableType = GenesyEditVariableType.Parameter;
                                variable.Declaration = item;
                                if (computeType)
                                {
                                    if(string.IsNullOrEmpty(name) || variable.Name == name)
                                    {
                                        variable.Type = GetElementType(subContext, f.Type);
                                    }
                                }
                            }
                        }
                    }
                    // A define provides this only while the context element is inside it. The type
                    // is the define's own edit element, found by GetEditElement without partial
                    // matches.
                    if (param is GenesyDefine && !variables.ContainsKey("this"))
                    {
                        var define = (GenesyDefine)item;
                        if (IsAncestorOrSefOf(define, GetElement(context.Element)))
                        {
                            var variable = new GenesyEditVariable
                            {
                                Declaration = define,
                                Name = "this",
                                VariableType = GenesyEditVariableType.Reserved
                            };
                            if (computeType)
                            {
                                if (string.IsNullOrEmpty(name) || variable.Name == name)
                                {
                                    variable.Type = GetEditElement(context.Root,
                                        define, false);
                                }
                            }
                            variables["this"] = variable;
                        }
                    }
                }
                else if (item is GenesyTransform)
                {
                    // A transform provides in and out: in is typed as the edit element of the
                    // container around the transform, and out is typed from its target. A direct
                    // transform also provides this, typed from the target.
                    var transform = (GenesyTransform)item;
                    if (!variables.ContainsKey("in"))
                    {
                        var variable = new GenesyEditVariable
                        {
                            Name = "in",
                            VariableType = GenesyEditVariableType.Reserved,
                            Declaration = transform
                        };
                        if (computeType)
                        {
                            if (string.IsNullOrEmpty(name) || variable.Name == name)
                            {
                                // GetParentContainer starts at the transform's parent, so in
                                // refers to the container enclosing the transform rather than the
                                // transform itself.
                                variable.Type = GetEditElement(context.Root,
                                    GetParentContainer(
                                        transform.Parent), false);
                            }
                        }
                        variables["in"] = variable;
                    }
                    if (!variables.ContainsKey("out"))
                    {
                        var variable = new GenesyEditVariable
                        {
                            Name = "out",
                            VariableType = GenesyEditVariableType.Reserved,
                            Declaration = transform
                        };
                        if (computeType)
                        {
                            if (string.IsNullOrEmpty(name) || variable.Name == name)
                            {
                                variable.Type = GetElementType(context, transform.Target);
                            }
                        }
                        variables["out"] = variable;
                    }
                    if (transform.IsDirect && !variables.ContainsKey("this"))
                    {
                        var variable = new GenesyEditVariable
                        {
                            Name = "this",
                            VariableType = GenesyEditVariableType.Reserved,
                            Declaration = transform
                        };
                        if (computeType)
                        {
                            if (string.IsNullOrEmpty(name) || variable.Name == name)
                            {
                                variable.Type = GetElementType(context, transform.Target);
                            }
                        }
                        variables["this"] = variable;
                    }
                }
                else if (item is GenesyFilter)
                {
                    // A filter provides in, typed from its target child.
                    var filter = (GenesyFilter)item;
                    if (!variables.ContainsKey("in"))
                    {
                        var variable = new GenesyEditVariable
                        {
                            Name = "in",
                            VariableType = GenesyEditVariableType.Reserved,
                            Declaration = filter
                        };
                        if (computeType)
                        {
                            if (string.IsNullOrEmpty(name) || variable.Name == name)
                            {
                                variable.Type = GetElementType(context, filter.TargetChild);
                            }
                        }
                        variables["in"] = variable;
                    }
                }
                else if (item is GenesyForeach)
                {
                    var lforeach = (GenesyForeach)item;
                    // A foreach without its own identifier binds this; with an identifier it binds
                    // that name instead. Either way the type is that of the loop expression.
                    var vname = "this";
                    if (!string.IsNullOrEmpty(lforeach.Identifier))
                    {
                        vname = lforeach.Identifier;
                    }
                    GenesyEditVariable variable;
                    if (!variables.TryGetValue(vname, out variable) ||
                       variable.Declaration == null)
                    {
                        if (variable == null)
                        {
                            variable = new GenesyEditVariable
                            {
                                Name = vname
                            };
                            variables[variable.Name] = variable;
                        }
                        variable.VariableType = GenesyEditVariableType.Variable;
                        variable.Declaration = lforeach;
                        if (computeType)
                        {
                            if (string.IsNullOrEmpty(name) || variable.Name == name)
                            {
                                variable.Type = GetElementType(subContext, lforeach.Expression);
                            }
                        }
                    }
                }
                else if (item is GenesyIn)
                {
                    var lin = (GenesyIn)item;
                    GenesyEditVariable variable;
                    // An in statement with an identifier adds that name as a parse input. Its type
                    // is loaded only when this item creates the entry; an existing entry without a
                    // declaration just gets the declaration and the kind.
                    if (!string.IsNullOrEmpty(lin.Identifier) &&
                        (!variables.TryGetValue(lin.Identifier, out variable) ||
                       variable.Declaration == null))
                    {
                        if(variable == null)
                        {
                            variable = new GenesyEditVariable
                            {
                                Name = lin.Identifier
                            };
                            if (computeType)
                            {
                                if (string.IsNullOrEmpty(name) || variable.Name == name)
                                {
                                    // Only a literal source can be loaded while editing; a
                                    // computed source leaves the type unset.
                                    var staticSettings = GetStaticInputSettings(lin);
                                    if (staticSettings != null)
                                    {
                                        // The input provider is looked up by the source module
                                        // name of the in statement, and the input is loaded with
                                        // the statement's language.
                                        var sourceInputProvider = Context.
                                             Require<IGenesyInputProvider>(lin.SourceModule);
                                        if (sourceInputProvider != null)
                                        {
                                            var inputDoc = sourceInputProvider.
                                            LoadInput(staticSettings, lin.Language);
                                            if (inputDoc != null)
                                            {
                                                // The provider gives a list with one parsed container per file; the first types the variable.
                                                variable.Type = inputDoc.Cast<object>().FirstOrDefault().Require<Genesy.Nodes.INodeEditElement>();
                                            }
                                        }

                                    }
                                }
                            }

                            variables[variable.Name] = variable;
                        }
                        variable.VariableType = GenesyEditVariableType.ParseInput;
                        variable.Declaration = lin;
                    }
                }
                else if (item is GenesyOn)
                {
                    // on provides this, typed from its target.
                    var lon = (GenesyOn)item;
                    if (!variables.ContainsKey("this"))
                    {
                        var variable = new GenesyEditVariable
                        {
                            Name = "this",
                            VariableType = GenesyEditVariableType.Reserved,
                            Declaration = lon
                        };
                        if (computeType)
                        {
                            if (string.IsNullOrEmpty(name) || variable.Name == name)
                            {
                                variable.Type = GetElementType(subContext, lon.Target);
                            }
                        }
                        variables["this"] = variable;
                    }
                }
                else if (item is GenesyEnter)
                {
                    // enter provides this, typed from its reference.
                    var enter = (GenesyEnter)item;
                    if (!variables.ContainsKey("this"))
                    {
                        var variable = new GenesyEditVariable
                        {
                            Name = "this",
                            VariableType = GenesyEditVariableType.Reserved,
                            Declaration = enter
                        };
                        if (computeType)
                        {
                            if (string.IsNullOrEmpty(name) || variable.Name == name)
                            {
                                variable.Type = GetElementType(subContext, enter.Reference);
                            }
                        }
                        variables["this"] = variable;
                    }
                }
            }
            // The result holds one variable per name; entries collected without computeType keep a
            // null Type.
            return variables.Values;
        }
    }
}
