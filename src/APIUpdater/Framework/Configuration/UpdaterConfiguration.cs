/*
 * Holds the type replacement rules in the order they were added.
 */
using System.Collections.Generic;

namespace APIUpdater.Framework.Configuration
{
	public class UpdaterConfiguration
	{
		public IList<TypeReferenceUpdateConfig> TypesToReplace { get; } = new List<TypeReferenceUpdateConfig>();
	}
}
