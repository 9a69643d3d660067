/*
 * Script-callable list helpers, each bound through GenesyFunctionAttribute to a dotted name and,
 * for most, a short inline name. Most of them normalize their argument into a list with
 * NodeQuery.ExtractList, then apply a LINQ operator to it. A null argument gives false, 0 or null
 * in most of them rather than an error. Index takes no argument and instead reads the current loop
 * position from the shared GenesyContext.
 */
using System.Collections;
using Genesy.Nodes;

namespace Genesy.Core;

//---------------------------------------------------------------------------------------
//	GenesyCollectionFunctions
public static class GenesyCollectionFunctions
{
	//-----------------------------------------------------------------------------------
	//	Index
	[GenesyFunctionAttribute("index")]
	public static int Index()
	{
		// LoopItemIndex is nullable; when it has no value, -1 is returned, so scripts can test for
		// a negative result.
		var index = GenesyContext.Current.LoopItemIndex;
		return index ?? -1;
	}
	
	//-----------------------------------------------------------------------------------
	//	Any
	[GenesyFunctionAttribute("any", "any")]
	public static bool Any(object items)
	{
		if (items == null)
			return false;
		return NodeQuery.ExtractList<object>(items).Any();
	}
	
	//-----------------------------------------------------------------------------------
	//	ListCount
	[GenesyFunctionAttribute("list.count", "count")]
	public static int ListCount(object items)
	{
		if (items == null)
			return 0;
		// Uses the non-generic ExtractList overload and reads its Count directly; the other
		// helpers use the generic form.
		return NodeQuery.ExtractList(items).Count;
	}
   
	//-----------------------------------------------------------------------------------
	//	ListLast
	[GenesyFunctionAttribute("list.last", "last")]
	public static object ListLast(object items)
	{
		if (items == null)
			return null;
		// LastOrDefault gives null for an empty list, which is the same result as a null argument.
		return NodeQuery.ExtractList<object>(items).LastOrDefault();
	}
   
	//-----------------------------------------------------------------------------------
	//	ListFirst
	[GenesyFunctionAttribute("list.first", "first")]
	public static object ListFirst(object items)
	{
		if (items == null)
			return null;
		return NodeQuery.ExtractList<object>(items).FirstOrDefault();
	}
	
	//-----------------------------------------------------------------------------------
	//	ListSlice
	[GenesyFunctionAttribute("list.slice", "slice")]
	public static IEnumerable ListSlice(object items, int startIndex, int count)
	{
		if (items == null)
			return null;
		// Skip and Take clamp out-of-range values. With five items, slice(3, 10) yields items 3
		// and 4. A negative start acts as zero, and a negative count yields nothing.
		return NodeQuery.ExtractList<object>(items).Skip(startIndex).Take(count);
	}
	
	//-----------------------------------------------------------------------------------
	//	ListReverse
	[GenesyFunctionAttribute("list.reverse", "reverse")]
	public static IEnumerable ListReverse(object items)
	{
		if (items == null)
			return null;
		// Calling Enumerable.Reverse explicitly selects the LINQ operator, which returns a
		// reversed sequence and leaves the extracted list as it was.
		return Enumerable.Reverse(NodeQuery.ExtractList<object>(items));
	}
   
	//-----------------------------------------------------------------------------------
	//	ListConcat
	[GenesyFunctionAttribute("list.concat")]
	public static IEnumerable ListConcat(object[] items)
	{
		if (items == null)
			return null;
		return items;
	}
   
	//-----------------------------------------------------------------------------------
	//	ListMax
	[GenesyFunctionAttribute("list.max")]
	public static object ListMax(object items)
	{
		if (items == null)
			return null;
		// Max and Min over object use the default comparer, so the items must implement
		// IComparable and be comparable with one another; an empty list yields null.
		return NodeQuery.ExtractList<object>(items).Max();
	}
	
	//-----------------------------------------------------------------------------------
	//	ListMin
	[GenesyFunctionAttribute("list.min")]
	public static object ListMin(object items)
	{
		if (items == null)
			return null;
		return NodeQuery.ExtractList<object>(items).Min();
	}
	
	//-----------------------------------------------------------------------------------
	//	ListSort
	[GenesyFunctionAttribute("list.sort")]
	public static object ListSort(object items, IGenesyFunction function)
	{
		// The order is decided by the script function wrapped in GenesyFunctionComparer. OrderBy
		// is lazy, so that function runs only when the result is enumerated.
		return NodeQuery.ExtractList<object>(items).OrderBy(a => a, new GenesyFunctionComparer(function));
	}
   
	//-----------------------------------------------------------------------------------
	//	ListExtract
	[GenesyFunctionAttribute("list.extract")]
	public static IEnumerable ListExtract(object items)
	{
		return NodeQuery.ExtractAndLinearizeList(items);
	}
}
