/*
 * Reads simple names and attribute type names from System.Reflection.Metadata handles. Each method
 * treats the handle either as a member reference into another module or as a local method
 * definition.
 */
using 
System.Reflection.Metadata;

namespace 
AssemblyUpdater.Extensions
{
	public static class SystemReflectionMetadataExtensions
	{
		public static string Name(this EntityHandle self, MetadataReader reader)
		{
			if (self.Kind == HandleKind.MemberReference)
			{
				var memberReference = reader.GetMemberReference((MemberReferenceHandle)self);
				return reader.GetString(memberReference.Name);
			}

			// Any handle that is not a MemberReference is read as a MethodDefinition handle.
			var methodDefinition = reader.GetMethodDefinition((MethodDefinitionHandle)self);
			return reader.GetString(methodDefinition.Name);
		}

		public static string FullTypeName(this CustomAttribute self, MetadataReader reader)
		{
			if (self.Constructor.Kind == HandleKind.MemberReference)
			{
				var memberReference = reader.GetMemberReference((MemberReferenceHandle)self.Constructor);

				// For a referenced constructor, its parent is read as a TypeReference handle.
				var typeReference = reader.GetTypeReference((TypeReferenceHandle)memberReference.Parent);
				return MakeTypeName(reader, typeReference.Namespace, typeReference.Name);
			}

			var customAttributeMethodDefinition = reader.GetMethodDefinition((MethodDefinitionHandle)self.Constructor);
			var customAttributeTypeDefinition = reader.GetTypeDefinition(customAttributeMethodDefinition.GetDeclaringType());
			return MakeTypeName(reader, customAttributeTypeDefinition.Namespace, customAttributeTypeDefinition.Name);
		}

		static string MakeTypeName(MetadataReader reader, StringHandle namespaceHandle, StringHandle typeNameHandle)
		{
			var namespaceName = reader.GetString(namespaceHandle);
			// An empty namespace yields just the type name: namespace "" with "Foo" gives "Foo",
			// while "A.B" with "Foo" gives "A.B.Foo".
			return namespaceName.Length == 0 ? reader.GetString(typeNameHandle) : namespaceName + "." + reader.GetString(typeNameHandle);
		}
	}
}
