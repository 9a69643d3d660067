/*
 * Like a transform, this identifier container executes its body only when it is the current
 * context element; otherwise it appends itself, with a context snapshot, to the active block's
 * output node. It prints as "identifier" followed by its block.
 */
using Genesy.Nodes;
using ParserNet;

namespace Genesy.Core
{
    public sealed class GenesyUid : GenesyContainer
    {
        protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
        {

            if (GenesyContext.Current.ContextElement == this)
            {
                return base.ExecuteWork(request);
            }
            else
            {
                // Unlike the transform, the output node is used here without checking that it is a
                // GenesyElementNode.
                GenesyContext.Current.ActiveBlock.OutputNode.AppendUid(this, GenesyContext.Current.CreateSnapshot(null, null, GenesyContextSnapeshotFlags.None));
            }
            return GenesyExecutionResult.Normal;
        }

        public override void ToString(IndentTextWriter result, string format)
        {
            result.Write("identifier ");
            FormatBlock(result, format, false);
        }


        public override GenesyElementClass Class
        {
            get { return GenesyElementClass.Instruction | GenesyElementClass.Definition; }
        }
    }
}
