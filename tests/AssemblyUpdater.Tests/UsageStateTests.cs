/*
 * Tests the check that decides whether Client needs updating for a version and a set of provider
 * files. Client references OldLib, so OldLib gives RequiresUpdating at 2.0, while an unrelated
 * path gives NoReferencesToAssembliesWithUpdaterConfig. The compiled check-only marker counts as
 * AlreadyUpdated for its own version, 1.0. The hash tests add a second marker form in memory: a
 * made-up hash still requires updating, while the hashes computed from the current provider file
 * count as updated.
 */
using AssemblyUpdater;
using AssemblyUpdater.Extensions;
using Mono.Cecil;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AssemblyUpdater.Tests
{
	public class UsageStateTests
	{
		static readonly string client = Path.Combine(AppContext.BaseDirectory, "Client.dll");
		static readonly string[] oldLib = { Path.Combine(AppContext.BaseDirectory, "OldLib.dll") };

		[Fact]
		public void ClientOfARuleProviderRequiresUpdating()
		{
			Assert.Equal(AssemblyObsoleteAPIUsageState.RequiresUpdating, client.IsPotentialCandidateForUpdating("2.0", oldLib));
			Assert.Equal(AssemblyObsoleteAPIUsageState.NoReferencesToAssembliesWithUpdaterConfig, client.IsPotentialCandidateForUpdating("2.0", new[] { "Unrelated.dll" }));
		}

		[Fact]
		public void OldStyleMarkerCountsForItsVersion()
		{
			Assert.Equal(AssemblyObsoleteAPIUsageState.AlreadyUpdated, client.IsPotentialCandidateForUpdating("1.0", oldLib));
		}

		[Fact]
		public void HashMarkerCountsOnlyForTheCurrentRuleFiles()
		{
			using (var assembly = AssemblyDefinition.ReadAssembly(client))
			{
				var marker = AddMarker(assembly, "OldLib:0000");
				Assert.Equal(AssemblyObsoleteAPIUsageState.RequiresUpdating, assembly.IsPotentialCandidateForUpdating("2.0", oldLib));

				// With the first marker gone, the second check sees only the computed hashes
				// besides the compiled 1.0 marker.
				assembly.CustomAttributes.Remove(marker);
				AddMarker(assembly, oldLib.HashesFor().ToArray());
				Assert.Equal(AssemblyObsoleteAPIUsageState.AlreadyUpdated, assembly.IsPotentialCandidateForUpdating("2.0", oldLib));
			}
		}

		[Fact]
		public void ListsOnlyTheReferencedProviders()
		{
			using (var assembly = AssemblyDefinition.ReadAssembly(client))
			{
				var providers = new[] { oldLib[0], Path.Combine(AppContext.BaseDirectory, "NewLib.dll") };
				// Client does not reference NewLib, so only OldLib's path comes back, as it was
				// given.
				Assert.Equal(oldLib, assembly.ReferencedAssembliesWithUpdatedAPIs(providers));
			}
		}

		[Fact]
		public void HashesNameEachFileInOrder()
		{
			var directory = Directory.CreateTempSubdirectory().FullName;
			File.WriteAllText(Path.Combine(directory, "B.txt"), "abc");
			File.WriteAllText(Path.Combine(directory, "A.txt"), "");

			// Each entry is the file name without extension, a colon and a 40-digit uppercase hex
			// digest, in the order given rather than sorted.
			var hashes = new[] { Path.Combine(directory, "B.txt"), Path.Combine(directory, "A.txt") }.HashesFor();

			Assert.Equal(new[] { "B:A9993E364706816ABA3E25717850C26C9CD0D89D", "A:DA39A3EE5E6B4B0D3255BFEF95601890AFD80709" }, hashes);
		}

		/// <summary>
		/// Picks the constructor whose second parameter is an array, passes version 2.0 and the
		/// hashes as a string[] argument, and attaches the marker to the in-memory assembly only.
		/// </summary>
		static CustomAttribute AddMarker(AssemblyDefinition assembly, params string[] hashes)
		{
			var module = assembly.MainModule;
			var constructor = module.GetType("UnityEngine.UnityAPICompatibilityVersionAttribute").Methods.Single(method => method.IsConstructor && method.Parameters[1].ParameterType.IsArray);
			var marker = new CustomAttribute(constructor);
			marker.ConstructorArguments.Add(new CustomAttributeArgument(module.TypeSystem.String, "2.0"));
			var hashArguments = hashes.Select(hash => new CustomAttributeArgument(module.TypeSystem.String, hash)).ToArray();
			marker.ConstructorArguments.Add(new CustomAttributeArgument(new ArrayType(module.TypeSystem.String), hashArguments));
			assembly.CustomAttributes.Add(marker);
			return marker;
		}
	}
}
