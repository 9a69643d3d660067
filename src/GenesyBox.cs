/*
 * Runs a box of content in one of three ways, chosen by its modifiers. A plain box runs its
 * content inside a new block whose output is discarded. An isolate or parallel box captures the
 * current context, an environment snapshot and a cloned execution control. It then re-executes the
 * start document in a fresh GenesyContext, opening a block on the captured node to run the
 * content. A parallel box does this on a new thread unless the execution mode sets NoParallelBox.
 */
using Genesy.Nodes;
using ParserNet;
using System;
using System.Threading.Tasks;

namespace Genesy.Core;

public class GenesyBox : GenesyContainer
{
	public GenesyBoxModifier Modifiers;

	/// <summary>
	/// Holds what the box needs to rebuild its context, captured on the calling thread before any
	/// thread starts.
	/// </summary>
	private class GenesyBoxInfo
	{
		public GenesyContext Context;
		public INode ContextNode;
		public IGenesyExecutionControl ExecutionControl;
		public GenesyDocument StartDocument;
		public GenesyElement ContextElement;
		public GenesyEnvironment Environment;
	}

	protected override GenesyExecutionResult ExecuteWork(GenesyExecuteRequest request)
	{
		if (IsIsolate || IsParallel)
		{
			var boxInfo = new GenesyBoxInfo
			{
				Context = GenesyContext.Current,
				ContextElement = GenesyContext.Current.ContextElement,
				ContextNode = GenesyContext.Current.ContextNode,
				Environment = GenesyContext.Current.CreateSnapshot(),
				ExecutionControl = GenesyContext.Current.ExecutionControl.Clone(),
				StartDocument = GenesyContext.Current.StartDocument
			};

			if (IsParallel && (GenesyContext.Current.ExecutionControl.ExecutionMode & GenesyExecutionMode.NoParallelBox) == 0)
			{
				// The thread is not joined, so the box returns Normal at once while its content
				// keeps running alongside the rest of the document.
				var thread = new System.Threading.Thread(ExecuteBox);
				thread.Start(boxInfo);
			}
			else
			{
				try
				{
					ExecuteBox(boxInfo);
				}
				finally
				{
					// ExecuteBox replaces GenesyContext.Current, so the caller's context is put
					// back here even if the box throws.
					GenesyContext.Current = boxInfo.Context;
				}
			}
		}
		else
		{
			using (GenesyContext.Current.BeginBlock(this))
			{
				GenesyContext.Current.OutputListener = new GenesyNullOutputListener();
				// Because the output node is cleared, aliases and collectors inside the box are
				// not appended to any element node.
				GenesyContext.Current.ActiveBlock.OutputNode = null;

				base.ExecuteWork(GenesyExecuteRequest.None);
			}
		}

		return GenesyExecutionResult.Normal;
	}

	private void ExecuteBox(object parameter)
	{
		var boxInfo = (GenesyBoxInfo)parameter;

		// A new context keeps the box's state apart from the caller's; the captured snapshot
		// supplies the environment the box starts with.
		GenesyContext.Current = new GenesyContext();

		boxInfo.StartDocument.Execute(boxInfo.ExecutionControl, () =>
		{
			using (GenesyContext.Current.BeginBlock(boxInfo.ContextNode, boxInfo.ContextElement, boxInfo.Environment, GenesyContextBlockFlags.None))
				base.ExecuteWork(GenesyExecuteRequest.None);

		}, GenesyContextFlags.None);
	}

	protected override void LoadChildren(DeriveNode node, GenesyParser parser)
	{
		switch ((GenesySymbol)node.SymbolId)
		{
			case GenesySymbol.BoxModifier:
			{
				switch (node.Text)
				{
					case "parallel":
					{
						Modifiers |= GenesyBoxModifier.Parallel;
						return;
					}

					case "isolate":
					{
						Modifiers |= GenesyBoxModifier.Isolate;
						return;
					}

				}

				throw new NotSupportedException();
			}
		}

		base.LoadChildren(node, parser);
	}

	public override GenesyElementClass Class => GenesyElementClass.Structure | GenesyElementClass.Definition | GenesyElementClass.NoInline;

	public bool IsParallel => (Modifiers & GenesyBoxModifier.Parallel) != 0;

	public bool IsIsolate => (Modifiers & GenesyBoxModifier.Isolate) != 0;

	public override void ToString(IndentTextWriter result, string format)
	{
		result.Write("box ");

		if (IsParallel)
			result.Write("parallel ");

		if (IsIsolate)
			result.Write("isolate ");

		FormatBlock(result, format);
	}
}
