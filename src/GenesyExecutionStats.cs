/*
 * Counts work done during a run and, in Debug execution mode, builds a tree of per-node timing
 * records. BeginExecute and EndExecute must be called in matching pairs. BeginExecute moves
 * ActiveNode down into a child record keyed by node name, and EndExecute moves it back to the
 * parent, so ActiveNode always marks the current place in the tree. Write prints the tree as
 * indented tag-like text, then the counter summary. Reset drops the tree and clears the timing
 * window and the counters it lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Genesy.Nodes;

namespace Genesy.Core
{

    /// <summary>
    /// One record in the timing tree. Children are keyed by node name, so repeated executions of a
    /// same-named node under the same parent add up in one record.
    /// </summary>
    public class GenesyNodeExecutionStats
    {
        public string Name;
        public int ExecutionCount;
        public int Count;
        public DateTime ExecutionStartTime;
        public TimeSpan ExecutionTime;
        /// <summary>
        /// Nesting count for this record. The start time is stamped only when the count rises from
        /// zero, and time is added only when it falls back to zero.
        /// </summary>
        public int IsExecuting;
        public Dictionary<string, GenesyNodeExecutionStats> Children;
        public GenesyNodeExecutionStats Parent;

        public GenesyNodeExecutionStats()
        {
            Children = new Dictionary<string, GenesyNodeExecutionStats>();
        }
    }

    public sealed class GenesyExecutionStats
    {
        /// <summary>
        /// Current position in the timing tree. The first Debug-mode BeginExecute roots it at a
        /// synthetic #Root record, and balanced calls bring it back there.
        /// </summary>
        public GenesyNodeExecutionStats ActiveNode;

        public int NavigateStackSize;
        public int CastStackSize;
        public int SnapshotsCacheHints;
        public int SnapshotsCount;
        public int ConstantNodeCount;
        public int NodeCount;
        public int NodeInstanceCount;
        public int TransformCacheHint;
        public int TransformCount;
        public int ReferenceCount;
        public int ResolveCount;
        public int ResolveCacheHints;
        public int ResetCount;
        public int InstructionCount;
        public int ExpressionCount;
        public int ElementsCount;
        public int UnloadCount;
        public int CollectCacheHints;
        public DateTime? BeginTime;
        public DateTime? EndTime;

        public void Reset()
        {
            NavigateStackSize = 0;
            CastStackSize = 0;
            NodeCount = 0;
            NodeInstanceCount = 0;
            ConstantNodeCount = 0;
            TransformCacheHint = 0;
            TransformCount = 0;
            ReferenceCount = 0;
            ResolveCacheHints = 0;
            ResolveCount = 0;
            ResetCount = 0;
            InstructionCount = 0;
            ExpressionCount = 0;
            SnapshotsCacheHints = 0;
            SnapshotsCount = 0;
            UnloadCount = 0;
            CollectCacheHints = 0;
            BeginTime = null;
            EndTime = null;
            ActiveNode = null;
        }

        /// <summary>
        /// Recursive pre-order dump. A node with children opens a tag, writes each child sorted by
        /// descending accumulated time, then closes the tag; a leaf is written as a self-closing
        /// tag. Time is given in seconds. The shared StringBuilder grows by three spaces per level
        /// and shrinks by three after each subtree, so the indentation unwinds.
        /// </summary>
        public void Write(TextWriter writer, GenesyNodeExecutionStats value, StringBuilder indentText)
        {
            if (value.Children.Any())
            {
                writer.Write(indentText);
                writer.WriteLine("<node name=\"{0}\" execute=\"{1}\", time=\"{2}\">", value.Name, value.ExecutionCount, value.ExecutionTime.TotalSeconds);
                indentText.Append("   ");
                foreach (var child in value.Children.Values.OrderByDescending(a => a.ExecutionTime))
                    Write(writer, child, indentText);
                indentText.Length -= 3;
                writer.Write(indentText);
                writer.WriteLine("</node>");
            }
            else
            {
                writer.Write(indentText);
                writer.WriteLine("<node name=\"{0}\" execute=\"{1}\", time=\"{2}\"/>", value.Name, value.ExecutionCount, value.ExecutionTime.TotalSeconds);
            }
        }


        /// <summary>
        /// Prints the tree only if a Debug run recorded one, then the counters. Both BeginTime and
        /// EndTime must be set, because reading Value on an empty DateTime? throws
        /// InvalidOperationException.
        /// </summary>
        public void Write(TextWriter writer)
        {
            if (ActiveNode != null)
                Write(writer, ActiveNode, new StringBuilder());

            writer.WriteLine("");
            writer.WriteLine("Elements:         {0}", ElementsCount);
            writer.WriteLine("Nodes:            {0}", NodeCount);
            writer.WriteLine("Nodes Instances:  {0}", NodeInstanceCount);
            writer.WriteLine("Constant Nodes:   {0}", ConstantNodeCount);
            writer.WriteLine("Transforms:       {0}", TransformCount);
            writer.WriteLine("Transform Hints:  {0}", TransformCacheHint);
            writer.WriteLine("References:       {0}", ReferenceCount);
            writer.WriteLine("Resolves:         {0}", ResolveCount);
            writer.WriteLine("Resolve Hints:    {0}", ResolveCacheHints);
            writer.WriteLine("Node Resets:      {0}", ResetCount);
            writer.WriteLine("Node Unloads:     {0}", UnloadCount);
            writer.WriteLine("Instructions:     {0}", InstructionCount);
            writer.WriteLine("Expressions:      {0}", ExpressionCount);
            writer.WriteLine("Snapshot:         {0}", SnapshotsCount);
            writer.WriteLine("Snapshot Hints:   {0}", SnapshotsCacheHints);
            writer.WriteLine("Collect Hints:    {0}", CollectCacheHints);
            writer.WriteLine("");
            writer.WriteLine("Total time:       {0}", EndTime.Value - BeginTime.Value);
            writer.WriteLine("");
            writer.WriteLine("");
        }

        /// <summary>
        /// Unnamed nodes are skipped by both BeginExecute and EndExecute, which keeps the pairs
        /// balanced. Example: Begin(A), Begin(B), End(B), Begin(B), End(B), End(A) gives #Root with
        /// child A (ExecutionCount 1), and under A a child B (ExecutionCount 2). A Begin(B) made
        /// while B is active creates a separate B record nested under B.
        /// </summary>
        public void BeginExecute(INodeComponent component, INode node)
        {
            if (String.IsNullOrEmpty(node.Name))
                return;

            if (GenesyContext.Current.ExecutionControl.ExecutionMode == GenesyExecutionMode.Debug)
            {
                if (ActiveNode == null)
                    ActiveNode = new GenesyNodeExecutionStats { Name = "#Root" };

                GenesyNodeExecutionStats nodeStats;
                if (!ActiveNode.Children.TryGetValue(node.Name, out nodeStats))
                {
                    nodeStats = new GenesyNodeExecutionStats();
                    nodeStats.Name = node.Name;
                    nodeStats.Parent = ActiveNode;
                    ActiveNode.Children[nodeStats.Name] = nodeStats;
                }

                // Only the outermost entry stamps the start, so a nested entry cannot restart the
                // measured interval.
                if (nodeStats.IsExecuting == 0)
                    nodeStats.ExecutionStartTime = DateTime.Now;

                nodeStats.ExecutionCount++;
                nodeStats.IsExecuting++;
                ActiveNode = nodeStats;
            }
        }

        /// <summary>
        /// Needs a matching earlier BeginExecute in Debug mode, since ActiveNode is used without a
        /// null check. Wall-clock time is added only when the nesting count reaches zero, and then
        /// ActiveNode moves up to its parent.
        /// </summary>
        public void EndExecute(INode node)
        {
            if (String.IsNullOrEmpty(node.Name))
                return;

            if (GenesyContext.Current.ExecutionControl.ExecutionMode == GenesyExecutionMode.Debug)
            {
                ActiveNode.IsExecuting--;
                if (ActiveNode.IsExecuting == 0)
                    ActiveNode.ExecutionTime += DateTime.Now - ActiveNode.ExecutionStartTime;

                ActiveNode = ActiveNode.Parent;
            }
        }

        /// <summary>
        /// Every node raises NodeCount. A constant node also raises ConstantNodeCount, and an
        /// instance also raises NodeInstanceCount, so a constant instance raises all three.
        /// </summary>
        public void NewNode(INode node, bool isInstance)
        {
            if (node is GenesyConstantNode)
                ConstantNodeCount++;
            else
            {
                var mode = GenesyContext.Current.ExecutionControl.ExecutionMode;
            }

            NodeCount++;
            if (isInstance)
                NodeInstanceCount++;
        }
    }
}
