/*
 * Severities that LogListener writes before each message.
 */
namespace APIUpdater.Framework.Log
{
	public enum LogLevel
	{
		Verbose,
		Important
	}
}
