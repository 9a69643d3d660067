/*
 * Stack functions for scripts built on ArrayList, with the end of the list as the top. Push
 * appends, pop removes and returns the last item, and peek returns it without removing it. Pop
 * throws on an empty stack, while peek returns null.
 */
using System.Collections;

namespace Genesy.Core;

//---------------------------------------------------------------------------------------
//	GenesyStackFunctions
public static class GenesyStackFunctions
{
	//-----------------------------------------------------------------------------------
	//	Create
	[GenesyFunctionAttribute("stack.create")]
	public static ArrayList StackCreate()
	{
		return new ArrayList();
	}

	//-----------------------------------------------------------------------------------
	//	Push
	[GenesyFunctionAttribute("stack.push")]
	public static void Push(ArrayList stack, object value)
	{
		if (stack == null)
			throw new ArgumentException("'stack' argument cannot be null", "stack");
		stack.Add(value);
    }

	//-----------------------------------------------------------------------------------
	//	Pop
	[GenesyFunctionAttribute("stack.pop")]
	public static object Pop(ArrayList stack)
	{
		if (stack == null)
			throw new ArgumentException("'stack' argument cannot be null", "stack");
		if (stack.Count == 0)
			throw new ArgumentException("'Stack is empty.");
		// After pushing 1, 2 and 3, pop returns 3 and leaves [1, 2].
		var value = stack[stack.Count - 1];
		stack.RemoveAt(stack.Count - 1);
		return value;
    }

	//-----------------------------------------------------------------------------------
	//	Peek
	[GenesyFunctionAttribute("stack.peek")]
	public static object Peek(ArrayList stack)
	{
		if (stack == null)
			throw new ArgumentException("'stack' argument cannot be null", "stack");
		// An empty stack gives null, which cannot be told apart from a null value that was pushed.
		if (stack == null || stack.Count == 0)
			return null;
		return stack[stack.Count - 1];
	}
}
