using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using Mono.Cecil;

namespace AssemblyUpdater
{
	public class UpdateContext
	{
		public AssemblyDefinition Assembly { get; set; }
		public UpdaterConfiguration Configuration { get; set; }
		public LogListener Listener { get; set; }

		/// <summary>
		/// In verify mode only updates forced by their rule are applied; the others set NeedsUpdating.
		/// </summary>
		public bool VerifyMode { get; set; }
		public bool NeedsUpdating { get; set; }
	}
}
