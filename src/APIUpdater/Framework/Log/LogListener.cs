/*
 * Writes each message as "Level: text" on its own line, with the text built by string.Format.
 */
using System.IO;

namespace APIUpdater.Framework.Log
{
	public class LogListener
	{
		readonly TextWriter writer;

		public LogListener(TextWriter writer)
		{
			this.writer = writer;
		}

		public void Log(LogLevel level, string format, params object[] args)
		{
			writer.WriteLine("{0}: {1}", level, string.Format(format, args));
		}
	}
}
