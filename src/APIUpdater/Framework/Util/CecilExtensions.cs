using Mono.Cecil;

namespace APIUpdater.Framework.Util
{
	public static class CecilExtensions
	{
		public static string HumanReadableName(this IGenericParameterProvider self)
		{
			return ((MemberReference)self).FullName;
		}

		/// <summary>
		/// Wraps self in the array, by-ref and pointer forms that original has, in the same order;
		/// an array keeps its rank.
		/// </summary>
		public static TypeReference WithSameTypeModifiersAs(this TypeReference self, TypeReference original)
		{
			switch (original)
			{
				case ArrayType arrayType:
					return new ArrayType(self.WithSameTypeModifiersAs(arrayType.ElementType), arrayType.Rank);
				case ByReferenceType byReferenceType:
					return new ByReferenceType(self.WithSameTypeModifiersAs(byReferenceType.ElementType));
				case PointerType pointerType:
					return new PointerType(self.WithSameTypeModifiersAs(pointerType.ElementType));
				default:
					return self;
			}
		}
	}
}
