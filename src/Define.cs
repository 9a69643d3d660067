/*
 * Models one 'def' declaration of the Genesy language, from its parse tree through to run time.
 * Load passes each derive-node child to LoadChildren, which collects the identifier, formal
 * arguments, base types, content type, expression, context identifiers and two bit-flag sets:
 * Modifiers for the element itself and ChildrenModifiers for its nested defines. Initialize must
 * run after loading, because it reads those fields. It adds inherited and default modifiers,
 * registers param elements on their parent define, rejects conflicting pairs and derives
 * IsProperty and the condition type. ExecuteWork either sets the value of the current context node
 * or adds a new element node to the active output block. ToString writes the element back in 'def'
 * syntax.
 */
using System;
using System.Linq;

using Genesy.Core.Expression;
using Genesy.Nodes;
using Parser.Text;

using ParserNet;

namespace Genesy.Core
{
   /// <summary>
   /// Most of the public surface is the set of Is* flag properties, which the interfaces use to
   /// decide how the definition is inherited, scoped and instantiated.
   /// </summary>
   public sealed class GenesyDefine: GenesyComponentElement, IGenesyParametricElement, IGenesyConditionalElement, ILanguageElement, IGenesyIneheritableElement, IGenesyPropertyElement, IGenesyNodeValueProvider, INodeComponent, IGenesyNamedElement
   {
      /// <summary>
      /// Set only at the end of Initialize. It is true only for a bare def: no content, no types,
      /// no formal arguments, no children modifiers, none of global, local, instance or inherit
      /// param, and not self(implicit). Since Initialize adds self(implicit) unless self(explicit)
      /// is present, a property also needs self(explicit).
      /// </summary>
      public Boolean IsProperty;
      /// <summary>
      /// Null until the first argument arrives. The array grows by one slot for each Parameter
      /// node, and a nested param or inherit param define also appends an argument here from its
      /// own Initialize.
      /// </summary>
      public GenesyFormalArgument[] FormalArguments;
      /// <summary>
      /// Base type references in source order, taken from ElementReference nodes. An inherit param
      /// define also adds a variable reference to its own name during Initialize.
      /// </summary>
      public GenesyReference[] Types;
      public GenesyIdentifier Identifier;
      public GenesySimpleReference ContentType;
      /// <summary>
      /// Bit flags: '&gt;' in the content-type marker sets Children and '@' sets Value, so a marker
      /// containing both gives Children | Value.
      /// </summary>
      public GenesyDefineContentTarget ContentTarget;
      public GenesyExpression Expression;
      public GenesyDefineModifier Modifiers;
      /// <summary>
      /// Not applied to this element. Each nested define reads these flags in its own Initialize
      /// and copies the matching scope, const and override bits into its Modifiers.
      /// </summary>
      public GenesyDefineModifier ChildrenModifiers;
      public GenesyDefineContentMode ContentMode;
      public GenesyDefineFlags Flags;
      /// <summary>
      /// Starts with this define's own context(...) modifiers. Initialize then puts the enclosing
      /// define's identifiers in front of them.
      /// </summary>
      public GenesyIdentifier[] ContextIdentifiers;

      public TextPositionInfo GetExtension()
      {
         // The element's extent stops before a trailing block or instruction so that only the
         // header is covered. The Count > 1 test runs after the index, so a node with no children throws
         // before the guard can apply.
         if (_parseNode.Children[_parseNode.Children.Count - 1].SymbolId == (Int32) GenesySymbol.BlockOrInstruction && _parseNode.Children.Count > 1)
            return _parseNode.Children[_parseNode.Children.Count - 2].TextEnd;
         return _parseNode.TextEnd;
      }
      /// <summary>
      /// Called once for each child of the parse node. Symbols not handled here go to the base
      /// method, which recurses into that node's children, so nested modifier nodes reach this
      /// switch again.
      /// </summary>
      protected override void LoadChildren(DeriveNode node, GenesyParser parser)
      {
         switch ((GenesySymbol)node.SymbolId)
         {
            case GenesySymbol.Identifier:
               Identifier = parser.ParseIdentifier(this, node);
               break;
            case GenesySymbol.DefineContentType:
               {
                  if (node.Children[0].Text.Contains(">"))
                     ContentTarget |= GenesyDefineContentTarget.Children;
                  if (node.Children[0].Text.Contains("@"))
                     ContentTarget |= GenesyDefineContentTarget.Value;
                  // The content type comes from the second child; the first child holds only the
                  // target marker.
                  ContentType = parser.ParseElement<GenesySimpleReference>(this, node.Children[1]);
                  break;
               }
            case GenesySymbol.DefineContentMode:
               {
                  // Plain assignment, so if more than one mode appears, the last one wins. An
                  // unknown mode text throws NotSupportedException.
                  switch (node.Text)
                  {
                     case "exec":
                        ContentMode = GenesyDefineContentMode.Exec;
                        break;
                     case "in":
                        ContentMode = GenesyDefineContentMode.In;
                        break;
                     case "out":
                        ContentMode = GenesyDefineContentMode.Out;
                        break;
                     default:
                        throw new NotSupportedException();
                  }
                  break;
               }
            case GenesySymbol.DefineChildrenModfier:
               {
                  // Modifiers are combined with OR, so repeating one has no effect. An unknown
                  // word throws.
                  switch (node.Text)
                  {
                     case "child":
                        ChildrenModifiers |= GenesyDefineModifier.Child;
                        break;
                     case "global":
                        ChildrenModifiers |= GenesyDefineModifier.Global;
                        break;
                     case "local":
                        ChildrenModifiers |= GenesyDefineModifier.Local;
                        break;
                     case "override":
                        ChildrenModifiers |= GenesyDefineModifier.Override;
                        break;
                     case "const":
                        ChildrenModifiers |= GenesyDefineModifier.Const;
                        break;
                     case "distinct":
                        ChildrenModifiers |= GenesyDefineModifier.Distinct;
                        break;
                     default:
                        throw new NotSupportedException();
                  }
               }
               break;

            case GenesySymbol.DefineSelfModifier:
               {
                  switch (node.Text)
                  {
                     case "implicit":
                        Modifiers |= GenesyDefineModifier.SelfImplicit;
                        break;
                     case "explicit":
                        Modifiers |= GenesyDefineModifier.SelfExplicit;
                        break;
                     default:
                        throw new NotSupportedException();
                  }
               }
               break;

            case GenesySymbol.DefineNoadoptModifier:
               {
                  switch (node.Text)
                  {
                     case "self":
                        Modifiers |= GenesyDefineModifier.NoAdoptSelf;
                        break;
                     case "children":
                        Modifiers |= GenesyDefineModifier.NoAdoptChildren;
                        break;
                     default:
                        throw new NotSupportedException();
                  }
               }
               break;

            case GenesySymbol.DefineModifier:
               {
                  switch (node.Text)
                  {
                     case "param":
                        Modifiers |= GenesyDefineModifier.Param;
                        break;
                     case "content":
                        Modifiers |= GenesyDefineModifier.Content;
                        break;
                     case "override":
                        Modifiers |= GenesyDefineModifier.Override;
                        break;
                     case "merge":
                        Modifiers |= GenesyDefineModifier.Merge;
                        break;
                     case "global":
                        Modifiers |= GenesyDefineModifier.Global;
                        break;
                     case "local":
                        Modifiers |= GenesyDefineModifier.Local;
                        break;
                     case "instance":
                        Modifiers |= GenesyDefineModifier.InstanceOnly;
                        break;
                     case "child":
                        Modifiers |= GenesyDefineModifier.Child;
                        break;
                     case "const":
                        Modifiers |= GenesyDefineModifier.Const;
                        break;
                     case "noinherit":
                        Modifiers |= GenesyDefineModifier.NoInherit;
                        break;
                     case "once":
                        Modifiers |= GenesyDefineModifier.Once;
                        break;
                     case "many":
                        Modifiers |= GenesyDefineModifier.Many;
                        break;
                     case "dynamic":
                        Modifiers |= GenesyDefineModifier.Dynamic;
                        break;
                     case "ext":
                        Modifiers |= GenesyDefineModifier.Extension;
                        break;
                     default:
                        // Modifier texts that carry an argument are matched by prefix. A bare
                        // "noadopt" means noadopt(self). Other noadopt forms, and the self,
                        // children and cache forms, recurse through the base method, so their
                        // inner nodes are handled by the matching cases above. Every text that
                        // starts with "inherit" sets InheritParam.
                        if (node.Text.StartsWith("noadopt"))
                        {
                           if (node.Text == "noadopt")
                              Modifiers |= GenesyDefineModifier.NoAdoptSelf;
                           else
                              base.LoadChildren(node, parser);
                        }
                        else if (node.Text.StartsWith("inherit"))
                           Modifiers |= GenesyDefineModifier.InheritParam;
                        else if (node.Text.StartsWith("self") || node.Text.StartsWith("children") || node.Text.StartsWith("cache"))
                           base.LoadChildren(node, parser);
                        else if (node.Text.StartsWith("context"))
                        {
                           // Each context(...) modifier adds one identifier, parsed from its first
                           // child, so several of them build up in source order.
                           Array.Resize(ref ContextIdentifiers, ContextIdentifiers == null ? 1 : ContextIdentifiers.Length + 1);
                           ContextIdentifiers[ContextIdentifiers.Length - 1] = parser.ParseIdentifier(this, node.Children[0]);
                        }
                        else
                           throw new NotSupportedException();
                        break;
                  }
               }
               break;
            case GenesySymbol.Expression:
               // A second Expression node would replace the first; only one expression is kept.
               Expression = parser.ParseExpression(this, node, GenesyParseExpressionFlags.None);
               break;
            case GenesySymbol.ElementReference:
               // References are parsed in Type mode and appended in the order they appear, which
               // is also the order ToString writes them after " : ".
               GenesyReference reference = parser.ParseReference(this, node, GenesyParseReferenceMode.Type);
               Array.Resize(ref Types, Types == null ? 1 : Types.Length + 1);
               Types[Types.Length - 1] = reference;
               break;
            case GenesySymbol.Parameter:
               Array.Resize(ref FormalArguments, FormalArguments == null ? 1 : FormalArguments.Length + 1);
               FormalArguments[FormalArguments.Length - 1] = parser.ParseElement<GenesyFormalArgument>(this, node);
               break;
            default:
               base.LoadChildren(node, parser);
               break;
         }
      }
      /// <summary>
      /// The order of the steps matters. Inherited modifiers are applied first, then the defaults,
      /// which add a flag only when its opposite is absent, then the conflict checks, and last the
      /// derived values. base.Initialize runs only after Modifiers is final.
      /// </summary>
      protected internal override void Initialize(GenesyElementInitFlags step)
      {
         // In editor mode an unnamed define gets an empty static identifier, so the steps below
         // have a name to work with.
         if (Identifier == null && (step & GenesyElementInitFlags.Editor) != 0)
            Identifier = new GenesyIdentifier { Static = "" };

         // A null Static value means the identifier is dynamic. Param and inherit param need a
         // static name, because it becomes the formal argument name and the key for the parameter
         // lookup in ExecuteWork.
         if (Identifier.Static == null)
         {
            if (IsParam || IsInheritParam)
               throw new GenesySemanticException("Dynamic identifier is not supported with param, content, value or selftype elements.", this);
         }

         Identifier.Initialize(step);

         // Add param to enclosing definition
         if (IsParam || IsInheritParam)
         {
            // The owner must be the direct Parent. FindAncestorContainer is not used here, so a
            // param inside an intermediate container is rejected.
            GenesyDefine owner = Parent as GenesyDefine;
            if (owner == null)
               throw new GenesySemanticException("Parametric elements can appear only inside a 'define' element.", this);
            Array.Resize(ref owner.FormalArguments, owner.FormalArguments == null ? 1 : owner.FormalArguments.Length + 1);
            // The new argument goes after any arguments the owner already collected from Parameter
            // nodes. Its type is this element's content type, which may be null.
            owner.FormalArguments[owner.FormalArguments.Length - 1] = new GenesyFormalArgument { Name = Identifier.Static, Type = ContentType };

            // Any inheritparam property must override parent property with the same name
            if (IsInheritParam)
            {
               // An inherit param is instance-only, and it names its own identifier as a base type
               // through a variable reference. This is how it takes the place of the parent
               // property with that name.
               Modifiers |= GenesyDefineModifier.InstanceOnly;
               Array.Resize(ref Types, Types == null ? 1 : Types.Length + 1);
               Types[Types.Length - 1] = new GenesyVariableReference(Identifier.Static);
            }
         }

         // Each lookup walks up through local-element containers only, so a result is null once
         // the walk reaches an ancestor that is not one.
         GenesyDefine definition = FindAncestorContainer<GenesyDefine>();
         GenesyDocument document = FindAncestorContainer<GenesyDocument>();
         GenesyEnvironmentDeclaration env = FindAncestorContainer<GenesyEnvironmentDeclaration>();

         if (definition != null)
         {
            // The enclosing define's children(child|global|local) bits apply only when this
            // element has no explicit scope. Const always passes down. Override passes down unless
            // this element says merge.
            if (!IsLocal && !IsChild && !IsGlobal)
            {
               if (definition.IsChildrenChild)
                  Modifiers |= GenesyDefineModifier.Child;
               if (definition.IsChildrenGlobal)
                  Modifiers |= GenesyDefineModifier.Global;
               if (definition.IsChildrenLocal)
                  Modifiers |= GenesyDefineModifier.Local;
            }

            if (definition.IsChildrenConst)
               Modifiers |= GenesyDefineModifier.Const;

            if (!IsMerge && definition.IsChildrenOverride)
               Modifiers |= GenesyDefineModifier.Override;
         }

         if (Expression != null)
         {
            Expression.Initialize(step);
            // DebugBreak is set only after the expression has been initialized.
            Expression.Flags |= GenesyExpressionFlags.DebugBreak;
         }

         // Extensions are always private
         if (IsExtension && !IsChild && !IsGlobal)
            Modifiers |= GenesyDefineModifier.Local;

         // Top-level elements are always global
         if (!IsLocal && !IsChild && (document != null || env != null))
            Modifiers |= GenesyDefineModifier.Global;

         // If it's not nested then child/self(explicit) is the default modifier 
         if (!IsLocal && !IsGlobal && !IsSelfImplicit)
            Modifiers |= GenesyDefineModifier.Child | GenesyDefineModifier.SelfExplicit;

         // Default is merge
         if (!IsOverride) 
            Modifiers |= GenesyDefineModifier.Merge;

         // Default is self(implicit)
         if (!IsSelfExplicit)
            Modifiers |= GenesyDefineModifier.SelfImplicit;

         // Default is once
         if (!IsMany)
            Modifiers |= GenesyDefineModifier.Once;

         // Only child-scoped elements that are not also local or global get noadopt(self)
         // automatically.
         if (IsChild && !IsLocal && !IsGlobal)
            Modifiers |= GenesyDefineModifier.NoAdoptSelf;

         if (FormalArguments != null)
            foreach (GenesyFormalArgument arg in FormalArguments)
               arg.Initialize(step);
         if (Types != null)
            foreach (GenesyReference type in Types)
               type.Initialize(step);

         // Caching is allowed only when the content type's identifier is static, that is, when its
         // Dynamic part is null.
         if (ContentType != null)
            if (ContentType.Identifier.Dynamic == null)
               ContentType.Flags |= GenesyReferenceFlags.AllowCache;

         // The defaults never add both flags of a pair, so these errors can only come from
         // explicit modifiers or from flags passed down by the enclosing define.
         if (IsLocal && IsGlobal)
            throw new GenesySemanticException("Modifiers icompatibles. Element cannot be both 'local' and 'global'.", this);

         if (IsSelfExplicit && IsSelfImplicit)
            throw new GenesySemanticException("Modifiers icompatibles. Element cannot be both 'self(implicit)' and 'self(explicit)'.", this);

         if (IsOnce && IsMany)
            throw new GenesySemanticException("Modifiers icompatibles. Element cannot be both 'once' and 'many'.", this);

         if (IsMerge && IsOverride)
            throw new GenesySemanticException("Modifiers icompatibles. Element cannot be both 'merge' and 'override'.", this);

         // A param, or a define with an initializer, produces a component value.
         if (IsParam || Expression != null)
            ValueType = GenesyNodeValueType.Componet;

         IsProperty = Content.Count == 0 && (Types == null || Types.Length == 0) && (FormalArguments == null || FormalArguments.Length == 0)
            && (ChildrenModifiers == GenesyDefineModifier.None && !IsGlobal && !IsLocal && !IsInstanceOnly && !IsInheritParam) && !IsSelfImplicit;

         // Tells the enclosing define that at least one of its children is global;
         // HasGlobalChildren reads this flag.
         if (definition != null && IsGlobal)
            definition.Flags |= GenesyDefineFlags.GlobalChildren;

         if (definition != null && definition.ContextIdentifiers != null && definition.ContextIdentifiers.Length > 0)
         {
            if (ContextIdentifiers == null)
               ContextIdentifiers = definition.ContextIdentifiers;
            else
               ContextIdentifiers = definition.ContextIdentifiers.Concat(ContextIdentifiers).ToArray();
         }
         if (ContextIdentifiers != null && ContextIdentifiers.Length > 0)
         {
            // Any context identifier makes the element conditional on being inside that context.
            ConditionType = GenesyElementConditionType.InsideContext;
            foreach (GenesyIdentifier id in ContextIdentifiers)
               id.Initialize(step);
         }
         if (FormalArguments != null)
         {
            // One required argument is enough to make the definition instance-only.
            if (FormalArguments.Any(a => a.IsRequired))
               Modifiers |= GenesyDefineModifier.InstanceOnly;
         }

         base.Initialize(step);
      }

      #region GenesyElement Members
      /// <summary>
      /// Two cases. When this define is the current context element, it sets the value of the
      /// context node. Otherwise it registers itself as a new element on the active block's output
      /// node.
      /// </summary>
      protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
      {
         if (GenesyContext.Current.ContextElement == this)
         {
            Object value = null;
            // Override value of predefined param 
            if (IsParam)
               value = GenesyContext.Current.GetParameterValue(Identifier.Static);
            if (Expression != null && (!IsParam || value == null))
               value = Expression.Evaluate();
            if (value != null)
               GenesyContext.Current.ContextNode.Value = value;
            return base.ExecuteWork(request);
         }

         // Nothing happens when the active block's output node is not a GenesyElementNode. The new
         // element gets a snapshot of the current context.
         GenesyElementNode factory = GenesyContext.Current.ActiveBlock.OutputNode as GenesyElementNode;
         if (factory != null)
         {
            INode element = factory.AppendElement(this, GenesyContext.Current.CreateSnapshot());
            // During a transform, child elements are also sent straight to the output listener.
            if (IsChild && element != null && GenesyContext.Current.OutputListener?.OutputReason == GenesyOutputReason.Transform)
               GenesyContext.Current.OutputListener.Out(element);
         }
         return GenesyExecutionResult.Normal;
      }
      /// <summary>
      /// Flags are written in a fixed order that differs from the grammar comment. Example: Global
      /// | Merge | SelfImplicit | Once gives "def merge global self(implicit) once " before the
      /// identifier.
      /// </summary>
      public override void ToString(IndentTextWriter result, string format)
      {
         // def [const|global|child|local] [self(explicit|implicit)] [instance] [noinherit] [once|many]
         // [override|merge] [param|content|inherit param|inherit] [@>] Identifier{} [(Identifier {| ,Identifier})] { = expression|{...}}]

         result.Write("def ");
         if (IsParam)
            result.Write("param ");
         if (IsInheritParam)
            result.Write("inherit param ");
         if (IsNoAdoptSelf)
            result.Write("noadopt(self) ");
         if (IsNoAdoptChildren)
            result.Write("noadopt(children) ");
         if (IsMerge)
            result.Write("merge ");
         if (IsOverride)
            result.Write("override ");
         if (IsConst)
            result.Write("const ");
         if (IsGlobal)
            result.Write("global ");
         if (IsLocal)
            result.Write("local ");
         if (IsChild)
            result.Write("child ");
         if (IsSelfExplicit)
            result.Write("self(explicit) ");
         if (IsSelfImplicit)
            result.Write("self(implicit) ");
         if (IsInstanceOnly)
            result.Write("instance ");
         if (IsNoInherit)
            result.Write("noinherit ");
         if (IsOnce)
            result.Write("once ");
         if (IsMany)
            result.Write("many ");
         if (IsDynamic)
            result.Write("dynamic ");
         if (IsExtension)
            result.Write("ext ");
         if (IsContent)
            result.Write("content ");
         if (ContentMode != GenesyDefineContentMode.None)
            result.Write(ContentMode.ToString().ToLower()).Write(' ');
         if (ContextIdentifiers != null)
            foreach (GenesyIdentifier id in ContextIdentifiers)
               result.Write("context(").Write(id).Write(") ");
         if (ChildrenModifiers != GenesyDefineModifier.None)
         {
            result.Write("children(");
            if (IsChildrenOverride)
               result.Write("override ");
            if (IsChildrenConst)
               result.Write("const ");
            if (IsChildrenGlobal)
               result.Write("global ");
            if (IsChildrenLocal)
               result.Write("local ");
            if (IsChildrenChild)
               result.Write("child ");
            if (IsChildrenDistinct)
               result.Write("distinct ");
            result.Write(") ");
         }
         FormatPriority(result);
         result.Write(Identifier);
         if (FormalArguments != null && FormalArguments.Length > 0)
         {
            result.Write('(');
            for (Int32 i = 0; i < FormalArguments.Length; i++)
            {
               if (i > 0)
                  result.Write(", ");
               FormalArguments[i].ToString(result, format);
            }
            result.Write(')');
         }
         if (Types != null && Types.Length > 0)
         {
            result.Write(" : ");
            for (Int32 i = 0; i < Types.Length; i++)
            {
               if (i > 0)
                  result.Write(", ");
               Types[i].ToString(result, format);
            }
         }
         if (ContentType != null)
         {
            result.Write(" ");
            // When both target flags are set, '@' is written before '>'.
            if ((ContentTarget & GenesyDefineContentTarget.Value) != 0)
               result.Write("@");
            if ((ContentTarget & GenesyDefineContentTarget.Children) != 0)
               result.Write(">");
            result.Write(" ");
            ContentType.ToString(result, format);
         }

         if (Expression != null)
         {
            result.Write(" = ");
            Expression.ToString(result, format);

            // Format "H" leaves out the trailing semicolon after the initializer. With no
            // initializer, the block is written instead.
            if (format != "H")
               result.Write(';');
         }
         else
            FormatBlock(result, format, false);
      }
      public override GenesyElementClass Class
      {
         get
         {
            // Every define has these four classes; a param also gets Parameter.
            GenesyElementClass cl = GenesyElementClass.Structure | GenesyElementClass.Definition | GenesyElementClass.Element | GenesyElementClass.Inline;
            if (IsParam)
               cl |= GenesyElementClass.Parameter;
            return cl;
         }
      }

      #endregion
      #region IGenesyParametricElement Members
      /// <summary>
      /// Each Is* property below tests one bit of Modifiers, the IsChildren* properties test
      /// ChildrenModifiers, and HasGlobalChildren tests Flags. Most of these bits are only complete
      /// after Initialize has run.
      /// </summary>
      public Boolean IsParam
      {
         get
         {
            return (Modifiers & GenesyDefineModifier.Param) != 0;
         }
      }
      public Boolean IsInheritParam
      {
         get
         {
            return (Modifiers & GenesyDefineModifier.InheritParam) != 0;
         }
      }
      public Boolean IsMerge
      {
         get
         {
            return (Modifiers & GenesyDefineModifier.Merge) != 0;
         }
      }
      public Boolean IsGlobal
      {
         get
         {
            return (Modifiers & GenesyDefineModifier.Global) != 0;
         }
      }
      public Boolean IsConst
      {
         get
         {
            return (Modifiers & GenesyDefineModifier.Const) != 0;
         }
      }
      public Boolean IsOverride
      {
         get 
         {
            return (Modifiers & GenesyDefineModifier.Override) != 0;
         }
      }
      public Boolean IsLocal
      {
         get 
         {
            return (Modifiers & GenesyDefineModifier.Local) != 0;
         }
      }
      public Boolean IsChild
      {
         get
         {
            return (Modifiers & GenesyDefineModifier.Child) != 0;
         }
      }
      public Boolean IsSelfImplicit
      {
         get 
         {
            return (Modifiers & GenesyDefineModifier.SelfImplicit) != 0;
         }
      }
      public Boolean IsSelfExplicit
      {
         get 
         {
            return (Modifiers & GenesyDefineModifier.SelfExplicit) != 0;
         }
      }
      public Boolean IsInstanceOnly
      {
         get 
         {
            return (Modifiers & GenesyDefineModifier.InstanceOnly) != 0;
         }
      }
      public Boolean IsNoAdoptSelf
      {
         get
         {
            return (Modifiers & GenesyDefineModifier.NoAdoptSelf) != 0;
         }
      }
      public Boolean IsNoAdoptChildren
      {
         get
         {
            return (Modifiers & GenesyDefineModifier.NoAdoptChildren) != 0;
         }
      }
      public Boolean IsNoInherit
      {
         get
         {
            return (Modifiers & GenesyDefineModifier.NoInherit) != 0;
         }
      }
      public Boolean IsOnce
      {
         get 
         {
            return (Modifiers & GenesyDefineModifier.Once) != 0;
         }
      }
      public Boolean IsContent
      {
         get 
         {
            return (Modifiers & GenesyDefineModifier.Content) != 0;
         }
      }
      public Boolean IsMany
      {
         get 
         {
            return (Modifiers & GenesyDefineModifier.Many) != 0;
         }
      }
      public Boolean HasGlobalChildren
      {
         get
         {
            return (Flags & GenesyDefineFlags.GlobalChildren) != 0;
         }
      }
      public Boolean IsChildrenChild
      {
         get 
         {
            return (ChildrenModifiers & GenesyDefineModifier.Child) != 0;
         }
      }
      public Boolean IsChildrenLocal
      {
         get 
         {
            return (ChildrenModifiers & GenesyDefineModifier.Local) != 0;
         }
      }
      public Boolean IsChildrenGlobal
      {
         get 
         {
            return (ChildrenModifiers & GenesyDefineModifier.Global) != 0;
         }
      }
      public Boolean IsChildrenOverride
      {
         get 
         {
            return (ChildrenModifiers & GenesyDefineModifier.Override) != 0;
         }
      }
      public Boolean IsChildrenConst
      {
         get
         {
            return (ChildrenModifiers & GenesyDefineModifier.Const) != 0;
         }
      }
      public Boolean IsChildrenDistinct
      {
         get
         {
            return (ChildrenModifiers & GenesyDefineModifier.Distinct) != 0;
         }
      }
      public Boolean IsDynamic
      {
         get
         {
            return (Modifiers & GenesyDefineModifier.Dynamic) != 0;
         }
      }
      public Boolean IsExtension
      {
         get
         {
            return (Modifiers & GenesyDefineModifier.Extension) != 0;
         }
      }
      /// <summary>
      /// Returns an empty array instead of null when no argument has been collected.
      /// </summary>
      GenesyFormalArgument[] IGenesyParametricElement.GetFormalArguments()
      {
         if (FormalArguments == null)
            return new GenesyFormalArgument[0];
         return FormalArguments;
      }
      #endregion
      #region IGenesyPropertyElement Members
      /// <summary>
      /// When the define is used as a property, its type is the content type and its initial value
      /// is Expression.
      /// </summary>
      GenesyReference IGenesyPropertyElement.Type
      {
         get
         {
            return ContentType;
         }
      }
      GenesyExpression IGenesyPropertyElement.InitExpression
      {
         get
         {
            return Expression;
         }
      }
      GenesyIdentifier IGenesyPropertyElement.Identifier
      {
         get
         {
            return Identifier;
         }
      }
      #endregion
      #region IGenesyIneheritableElement Members
      /// <summary>
      /// An empty array instead of null when no base types are declared.
      /// </summary>
      GenesyReference[] IGenesyIneheritableElement.GetInheritTypes()
      {
         if (Types == null)
            return new GenesyReference[0];
         return Types;
      }

      /// <summary>
      /// Constant exactly when the const bit is set, and that bit may come from the enclosing
      /// define's children(const).
      /// </summary>
      public override Boolean IsCostant()
      {
         return IsConst;
      }

      #endregion
      #region IGenesyNamedElement Members
      GenesyIdentifier IGenesyNamedElement.Name
      {
         get 
         {
            return Identifier;
         }
      }
      #endregion

      /// <summary>
      /// Initialize sets this to InsideContext when any context identifiers are present; this class
      /// never assigns Condition.
      /// </summary>
      public GenesyElementConditionType ConditionType { get; set; }
      public GenesyExpression Condition { get; set; }
   }
}
