using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
	public static class TypeReferenceExtensions
	{
		/// <summary>
		/// The assembly is taken from the reference's scope; a nested type gets its declaring types
		/// as the spec's declaring chain.
		/// </summary>
		public static TypeReferenceSpec AsReferenceSpec(this TypeReference self)
		{
			if (self.DeclaringType != null)
				return new TypeReferenceSpec(self.Namespace, self.Name) { DeclaringType = self.DeclaringType.AsReferenceSpec() };

			var assembly = self.Scope is ModuleDefinition module ? module.Assembly?.Name.Name : self.Scope?.Name;
			return new TypeReferenceSpec(self.Namespace, self.Name, assembly);
		}
	}
}
