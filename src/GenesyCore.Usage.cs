/*
 * Declares two fixed GUID identifiers, one named for editing and one for execution.
 */
using System;

namespace Genesy.Core;

public static class GenesyUsage
{
	public static readonly Guid Editor = Guid.Parse("FF3AF2E9-9E47-4572-8529-D15F9B303A17");
	public static readonly Guid Execution = Guid.Parse("F2BF433C-FA01-4E66-B88E-CAB9A5A117BC");
}
