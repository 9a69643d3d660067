/*
 * Runs one declared function and decides whether it may be chosen. The owning
 * GenesyElementNodeDynamicFunction consults IsAvailable while binding. Execute then runs the body
 * either inline in the caller's context or in a new scope at the declaring node. Function-type
 * bodies return what they write; other bodies return their return value, while their output goes
 * to the caller or is discarded.
 */
using System;
using Genesy.Core.Expression;
using Genesy.Nodes;

namespace Genesy.Core
{
    public sealed class GenesyElementNodeFunction : GenesyElementNodePart, IGenesyFunction, IExecutable, IComparable<GenesyElementNodeFunction>
    {
        public GenesyFunction Element;
        public string Name { get; set; }

        public IGenesyDynamicFunction DynamicParent;


        public bool IsAvailable(GenesyElementNodeDynamicFunction dynamicFunction, object[] arguments)
        {
            if (Element.ConditionType == GenesyElementConditionType.None)
            {
                return true;
            }

			// Undefined: available only if the group binds no other function to the same arguments
			// once this one is excluded.
			if (Element.ConditionType == GenesyElementConditionType.Undefined)
			{
				var otherFunction = dynamicFunction.Bind(arguments, new IGenesyFunction[] { this });
				return otherFunction == null;
			}

			// Arguments are loaded into a fresh scope just to evaluate the condition; Execute
			// loads them again into its own block.
			using (GenesyContext.Current.BeginBlock(this.SourceNode, Element, this.SourceNode.PrepareEnvironment(Environment), GenesyContextBlockFlags.NewScope))
            {
                if (Element.FormalArguments != null && Element.FormalArguments.Length > 0)
                {
                    GenesyCore.LoadArguments(Element.FormalArguments, arguments);
                }

                return Element.Condition.Evaluate<bool>();
            }
        }

        /// <summary>
        /// Called with argument values only, so there are no argument expressions and the flags are
        /// None.
        /// </summary>
        object IExecutable.Execute(object[] argumentsValue)
        {
            return Execute(null, argumentsValue, GenesyFunctionExecuteFlags.None);
        }

        public object Execute(GenesyExpression[] arguments, object[] argumentsValue, GenesyFunctionExecuteFlags flags)
        {
            INode blockContextNode = null;
            GenesyEnvironment blockEnvironment = null;
            GenesyContextBlockFlags blockFlags = GenesyContextBlockFlags.None;

			// Inline functions keep the caller's context node and scope and get no environment of
			// their own; others open a new scope at the declaring node.
			if (Element.IsInline || Element.Placement == GenesyElementPlacement.Inline)
            {
                blockContextNode = GenesyContext.Current.ContextNode;
            }
            else
            {
                blockFlags = GenesyContextBlockFlags.NewScope;
                blockContextNode = SourceNode;
                blockEnvironment = this.SourceNode.PrepareEnvironment(Environment);
            }

            using (GenesyContext.Current.BeginBlock(blockContextNode, Element, blockEnvironment, blockFlags))
            {
                GenesyContext.Current.ActiveBlock.ContextObject = new GenesyFunctionInvoke
                {
                    Function = this,
                    ArgumentsValue = argumentsValue
                };

                if (Element.FormalArguments != null && Element.FormalArguments.Length > 0)
                {
                    GenesyCore.LoadArguments(Element.FormalArguments, argumentsValue);
                }

                // A Function returns the content written to a listener typed by Element.Type, not
                // a return value.
                if (Element.FunctionType == GenesyFunctionType.Function)
                {
                    GenesyContext.Current.OutputListener = GenesyCore.CreateOutputListener(null, Element.Type ,null, null, GenesyOutputReason.None);
                    GenesyContext.Current.OutputListener.OutputReason = GenesyOutputReason.Function;
                    Element.Execute(GenesyExecuteRequest.None);
                    return GenesyContext.Current.OutputListener.Container.Content;
                }
                else
                {
                    if ((flags & GenesyFunctionExecuteFlags.DiscardOutput) == GenesyFunctionExecuteFlags.DiscardOutput)
                    {
                        GenesyContext.Current.OutputListener = new GenesyNullOutputListener();
                    }
                    else
                    {
                        // Without DiscardOutput, output passes on to the listener of the block
                        // enclosing this call.
                        GenesyContext.Current.OutputListener = new GenesyRedirectOutputListener(GenesyContext.Current.ActiveBlock.Previous.OutputListener);
                    }

                    GenesyContext.Current.OutputListener.OutputReason = GenesyOutputReason.Function;
                    Element.Execute(GenesyExecuteRequest.None);
                    // The return value set while the body runs is converted to the declared type.
                    return GenesyCore.LoadValue(GenesyContext.Current.OutputListener.ReturnValue, Element.Type);
                }
            }
        }

        public override string ToString()
        {
            return Element.ToString();
        }

        /// <summary>
        /// Sorts higher priority first, then higher Order first: priorities 2 and 1 put the 2
        /// first, and equal priorities with Orders 0 and 1 put Order 1 first.
        /// </summary>
        public int CompareTo(GenesyElementNodeFunction other)
        {
            if (Element.Priority != other.Element.Priority)
            {
                return other.Element.Priority.CompareTo(Element.Priority);
            }

            return other.Order.CompareTo(this.Order);
        }
    }
}
