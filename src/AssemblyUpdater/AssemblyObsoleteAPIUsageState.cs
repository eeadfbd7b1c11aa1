/*
 * Outcomes of the update check; Program rewrites only on RequiresUpdating.
 */
namespace AssemblyUpdater
{
	public enum AssemblyObsoleteAPIUsageState
	{
		NoReferencesToAssembliesWithUpdaterConfig,
		AlreadyUpdated,
		RequiresUpdating
	}
}
