/*
 * Writes log lines to the console. Each line starts with the wall-clock time, the seconds since
 * the previous write and the seconds since the first write, followed by the text in a category
 * color. The two timestamps are the only state, and Reset clears them so the next write starts a
 * new timing run.
 */
using Talnovia.ServiceModel;
using Genesy.Core;
using System;

namespace Genesy.CommandLine;

public sealed class GenesyConsoleLog : ServiceObject, IGenesyLog
{
	private DateTime _lastLog;
	private DateTime _firstLog;

	public void Reset()
	{
		_lastLog = DateTime.MinValue;
		_firstLog = DateTime.MinValue;
	}

	public void Clear()
	{
		Console.Clear();
	}

	public void Write(string text, GenesyLogCategory category)
	{
		DateTime now = DateTime.Now;

		// MinValue means there has been no write since construction or Reset, so the first line
		// shows 0.000s for both durations and a write 1.5 s later shows 1.500s for both.
		if (_lastLog == DateTime.MinValue)
		{
			_lastLog = now;
			_firstLog = now;
		}

		Console.ForegroundColor = ConsoleColor.DarkGray;
		Console.Write("{0:HH}:{0:mm}:{0:ss}.{0:fff} ", now);
		Console.ForegroundColor = ConsoleColor.Green;
		Console.Write("({0:0.000}s) % ({1:0.000}s) ", (now - _lastLog).TotalSeconds, (now - _firstLog).TotalSeconds);
		Console.ForegroundColor = ConsoleColor.DarkGray;
		Console.Write(": ");
		switch (category)
		{
			// Only the Info category is white; every other category, Error included, is yellow.
			case GenesyLogCategory.Info:
				{
					Console.ForegroundColor = ConsoleColor.White;
					break;
				}

			default:
				{
					Console.ForegroundColor = ConsoleColor.Yellow;
					break;
				}
		}

		Console.WriteLine(text);
		Console.ResetColor();

		// This is updated only after printing, so the next line's first duration is measured from
		// this write.
		_lastLog = now;
	}

	public void WriteException(Exception ex)
	{
		Write(ex.ToString(), GenesyLogCategory.Error);
	}
}
