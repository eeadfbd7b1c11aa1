using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
	/// <summary>
	/// A type named by namespace, name and, for a top-level type, an optional assembly; a nested
	/// spec takes its assembly from its outermost declaring type.
	/// </summary>
	public class TypeReferenceSpec
	{
		readonly string assembly;

		public TypeReferenceSpec(string @namespace, string name, string assembly = null)
		{
			Namespace = @namespace;
			Name = name;
			this.assembly = assembly;
		}

		/// <summary>
		/// Copies the whole declaring chain, so changing the copy leaves other untouched.
		/// </summary>
		public TypeReferenceSpec(TypeReferenceSpec other) : this(other.Namespace, other.Name, other.assembly)
		{
			if (other.HasDeclaringType)
				DeclaringType = new TypeReferenceSpec(other.DeclaringType);
		}

		public string Namespace { get; }
		public string Name { get; }
		public string Assembly => HasDeclaringType ? DeclaringType.Assembly : assembly;
		public TypeReferenceSpec DeclaringType { get; set; }
		public bool HasDeclaringType => DeclaringType != null;

		/// <summary>
		/// Same namespace, name and declaring chain; the assembly counts only when this spec names one.
		/// </summary>
		public bool Matches(TypeReferenceSpec spec)
		{
			if (Namespace != spec.Namespace || Name != spec.Name || HasDeclaringType != spec.HasDeclaringType)
				return false;

			return HasDeclaringType ? DeclaringType.Matches(spec.DeclaringType) : assembly == null || assembly == spec.Assembly;
		}

		public TypeReference AsTypeReference(ModuleDefinition module, IMetadataScope scope)
		{
			return new TypeReference(Namespace, Name, module, scope)
			{
				DeclaringType = HasDeclaringType ? DeclaringType.AsTypeReference(module, scope) : null
			};
		}

		public override string ToString()
		{
			if (HasDeclaringType)
				return DeclaringType + "/" + Name;

			return (assembly == null ? "" : "[" + assembly + "]") + (Namespace.Length > 0 ? Namespace + "." : "") + Name;
		}
	}
}
