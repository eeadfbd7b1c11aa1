/*
 * Checks the Name and FullTypeName helpers on the compiled Client fixture. Name must find a method
 * defined there and one referenced from another assembly. FullTypeName must name assembly
 * attributes whose types are defined in the fixture, including GlobalAttribute in the global
 * namespace with no leading dot, and one defined in the framework.
 */
using AssemblyUpdater.Extensions;
using System;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Xunit;

namespace AssemblyUpdater.Tests
{
	public class MetadataTests
	{
		[Fact]
		public void NamesMethodDefinitionsAndMemberReferences()
		{
			using (var peReader = new PEReader(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Client.dll"))))
			{
				var reader = peReader.GetMetadataReader();

				// Describe belongs to Old.Ns.Widget in OldLib, so Client holds it only as a member
				// reference.
				Assert.Contains("Make", reader.MethodDefinitions.Select(handle => ((EntityHandle)handle).Name(reader)));
				Assert.Contains("Describe", reader.MemberReferences.Select(handle => ((EntityHandle)handle).Name(reader)));
			}
		}

		[Fact]
		public void NamesAttributeTypesDefinedHereAndReferenced()
		{
			using (var peReader = new PEReader(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Client.dll"))))
			{
				var reader = peReader.GetMetadataReader();
				var names = reader.GetAssemblyDefinition().GetCustomAttributes().Select(handle => reader.GetCustomAttribute(handle).FullTypeName(reader));

				Assert.Contains("UnityEngine.UnityAPICompatibilityVersionAttribute", names);
				Assert.Contains("System.Runtime.Versioning.TargetFrameworkAttribute", names);
				Assert.Contains("GlobalAttribute", names);
			}
		}
	}
}
