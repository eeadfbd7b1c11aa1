/*
 * Decides whether an assembly's API usage still needs updating: it checks which of the given
 * configuration assemblies it references and whether it already carries a compatibility-version
 * attribute that matches. The path overload opens the assembly with Cecil, disposes it after
 * delegating to the definition overload, and that overload does the work. Configuration files are
 * hashed with SHA-1 into "name:HEX" strings and compared against the attribute's string-array
 * argument. An attribute whose second argument is a Boolean counts as already updated without any
 * hash check.
 */
using Mono.Cecil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AssemblyUpdater.Extensions
{
    public static class StringExtensions
    {
        public static AssemblyObsoleteAPIUsageState IsPotentialCandidateForUpdating(this AssemblyDefinition assembly, string version, IEnumerable<string> extraAssemblyConfigurationPaths)
        {
            var referencedAssemblies = assembly.ReferencedAssembliesWithUpdatedAPIs(extraAssemblyConfigurationPaths);
            if (referencedAssemblies.Count == 0)
            {
                return AssemblyObsoleteAPIUsageState.NoReferencesToAssembliesWithUpdaterConfig;
            }

            // Every configuration path is hashed here, not only the ones the assembly references,
            // so a stored hash list matches only if it was written for this same full set of
            // files.
            var hashes = extraAssemblyConfigurationPaths.HashesFor();

            var compatibilityVersion = GetCompatibilityVersionFrom(assembly, version, hashes);

            return compatibilityVersion != null ? AssemblyObsoleteAPIUsageState.AlreadyUpdated : AssemblyObsoleteAPIUsageState.RequiresUpdating;
        }

        public static AssemblyObsoleteAPIUsageState IsPotentialCandidateForUpdating(this string assemblyPath, string version, IEnumerable<string> extraAssemblyConfigurationPaths)
        {
            using (var assembly = AssemblyDefinition.ReadAssembly(assemblyPath))
            {
                return IsPotentialCandidateForUpdating(assembly, version, extraAssemblyConfigurationPaths);
            }
        }

        static CustomAttribute GetCompatibilityVersionFrom(AssemblyDefinition assembly, string apiVersion, IEnumerable<string> configHashes)
        {
            if (!assembly.HasCustomAttributes)
                return null;
            // Candidates need the exact attribute type name and a string first constructor
            // argument equal to apiVersion. HasConstructorArguments guards the read of index 0.
            var versionAttributes = assembly.CustomAttributes.Where(ca => ca.AttributeType.FullName == "UnityEngine.UnityAPICompatibilityVersionAttribute" && ca.HasConstructorArguments && ca.ConstructorArguments[0].Type == assembly.MainModule.TypeSystem.String && (string)ca.ConstructorArguments[0].Value == apiVersion);
            if (!versionAttributes.Any())
                return null;
            foreach (var versionAttribute in versionAttributes)
            {
                // A matching attribute with only the version argument is skipped, so on its own it
                // makes the method return null and the assembly is reported as needing an update.
                if (versionAttribute.ConstructorArguments.Count != 2)
                    continue;

                if (versionAttribute.ConstructorArguments[1].Type == assembly.MainModule.TypeSystem.Boolean) // Old style
                    return versionAttribute;
                else if (versionAttribute.ConstructorArguments[1].Type.IsArray && versionAttribute.ConstructorArguments[1].Type.GetElementType() == assembly.MainModule.TypeSystem.String)
                {
                    var hashParams = versionAttribute.ConstructorArguments[1].Value as CustomAttributeArgument[];
                    var attHashes = hashParams.Select(a => (string)a.Value);
                    // Set equality in both directions, so order and duplicates are ignored.
                    // Example: attribute {"Lib:AB","Lib:AB"} against config {"Lib:AB"} matches.
                    // Attribute {"Lib:AB"} against config {"Lib:AB","Ext:CD"} fails because
                    // "Ext:CD" is left over.
                    var isMatch = !attHashes.Except(configHashes).Any() && !configHashes.Except(attHashes).Any();
                    if (isMatch)
                        return versionAttribute;
                }
            }

            return null;
        }
        public static IList<string> ReferencedAssembliesWithUpdatedAPIs(this AssemblyDefinition assembly, IEnumerable<string> configurationProviders)
        {
            var references = assembly.Modules.SelectMany(m => m.AssemblyReferences).Select(assemblyRef => assemblyRef.Name);
            // A path counts when its file name without extension equals a reference name, e.g.
            // "/cfg/Foo.Bar.dll" gives "Foo.Bar". The returned list holds the matching paths, not
            // the assembly names.
            return configurationProviders.Where(candidate => references.Contains(Path.GetFileNameWithoutExtension(candidate))).ToList();
        }

        public static IEnumerable<string> HashesFor(this IEnumerable<string> extraAssemblyConfigurationPaths)
        {
            var result = new List<string>();
            using (var sha1 = SHA1.Create())
            {
                var builder = new StringBuilder();
                foreach (var path in extraAssemblyConfigurationPaths)
                {
                    using (var fileStream = File.OpenRead(path))
                    {
                        var hashBytes = sha1.ComputeHash(fileStream);
                        // BitConverter gives uppercase hex pairs joined by dashes; removing the
                        // dashes turns "/cfg/Lib.dll" with hash bytes 0A 1B … into "Lib:0A1B…".
                        builder.AppendFormat("{0}:{1}", Path.GetFileNameWithoutExtension(path), BitConverter.ToString(hashBytes).Replace("-", ""));
                    }
                    result.Add(builder.ToString());
                    // The builder is reused, so clearing it after each add keeps one file's entry
                    // from being prefixed to the next.
                    builder.Clear();
                }
                return result;
            }
        }
    }
}
