namespace APIUpdater.Framework.Configuration
{
	public class TypeReferenceUpdateConfig
	{
		public TypeReferenceUpdateConfig(TypeReferenceSpec source, TypeReferenceSpec target)
		{
			Source = source;
			Target = target;
		}

		public TypeReferenceSpec Source { get; }
		public TypeReferenceSpec Target { get; }

		/// <summary>
		/// When set, the update is applied even in verify mode.
		/// </summary>
		public bool ForceUpdateRound { get; set; }

		public override string ToString()
		{
			return Source + " -> " + Target;
		}
	}
}
