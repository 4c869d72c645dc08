/*
 * Stand-in for Lantenix.Common.Logging, the maker's library, which is not served: a log that writes
 * each message, with its level and owner, to a TextWriter the caller hands in.
 */
using System;
using System.IO;

namespace Lantenix.Common.Logging;

public interface ILog
{
	ILog For(object owner);
	LogMessage This(Func<string> message);
}

public class TextWriterLog(TextWriter writer, object owner = null) : ILog
{
	public ILog For(object owner) => new TextWriterLog(writer, owner);

	public LogMessage This(Func<string> message) =>
		new(level => writer.WriteLine($"{level} {owner?.GetType().Name}: {message()}"));
}

/// <summary>
/// The message is only built when it is written.
/// </summary>
public class LogMessage(Action<string> write)
{
	public void Debug() => write("Debug");
	public void Trace() => write("Trace");
}
