/*
 * Holds the state of one nested block of a GenesyContext. This state covers the element, object
 * and nodes in scope, the active instruction and expression, the output listener, and the pointers
 * into the parameter and user-value stacks. Blocks are chained through Previous and Next and
 * numbered by BlockIndex. Disposing a block ends it on its Context, so a block opened in a using
 * statement is closed on every exit path.
 */
using System;
using Genesy.Nodes;
using Genesy.Core.Expression;

namespace Genesy.Core
{
    public sealed class GenesyContextBlock : IDisposable
    {
        /// <summary>
        /// The most specific element wins: the expression first, then the instruction, then the
        /// block's context element.
        /// </summary>
        public ILanguageElement ActiveElement
        {
            get
            {
                if (ActiveExpression != null)
                    return ActiveExpression;

                if (ActiveInstruction != null)
                    return ActiveInstruction;

                return ContextElement;
            }
        }

        public GenesyContextBlock ScopeBlock;
        public GenesyEnvironment LastSnapshot;
        public int EnvironmentVersion;
        public GenesyContext Context;

        public GenesyContextBlock Previous;
        public GenesyContextBlock Next;
        public int BlockIndex;
        public GenesyContextBlockFlags Flags;

        public GenesyElement ContextElement;

        public object ContextObject;
        public INode ContextNode;
        public INode OutputNode;

        public GenesyResolutionContext ResolutionContext;

        // Contexte d'instruction / Instruction - Instruction context
        public GenesyElement ActiveInstruction;

        // Contexte d'expression / Expression - Expression context
        public GenesyExpression ActiveExpression;

        // Contexte de sortie
        public IGenesyOutputListener OutputListener;

        public int? LoopItemIndex;

        public int ParametersPointer;

        public int GlobalResolutionContextVersion;

        // Contexte de valeur / User value context
        public int UserContextsPointer;
        public object ThisValue;

        public void Dispose()
        {
            Context.EndBlock();
        }
    }
}
