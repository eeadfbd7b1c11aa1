/*
 * Command-line tool that rewrites references to chosen types in one assembly and writes the result
 * to a new path. Main checks the arguments and asks IsPotentialCandidateForUpdating about the
 * input, given the version and provider files. It stops with exit code 0 unless the answer is
 * RequiresUpdating. It then reads the input through a resolver limited to the provider and input
 * folders, turns each rule into a TypeReferenceUpdateConfig with ParseSpec, and runs
 * TypeReferenceUpdater. Argument errors go to standard error and return 1.
 */
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using AssemblyUpdater;
using AssemblyUpdater.Extensions;
using AssemblyUpdater.Steps;
using Mono.Cecil;
using System;
using System.IO;
using System.Linq;

namespace UpdateAssembly
{
	/// <summary>
	/// Updates one assembly: UpdateAssembly INPUT OUTPUT VERSION PROVIDER[,PROVIDER...] RULE... [--verify],
	/// each rule written Old.Ns.Type=NewAssembly:New.Ns.Type, nested types with '/'.
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			var verifyMode = args.Contains("--verify");
			// The flag may appear anywhere; removing it keeps the positional indexes below fixed.
			args = args.Where(arg => arg != "--verify").ToArray();
			if (args.Length < 5)
				return Fail("usage: UpdateAssembly INPUT OUTPUT VERSION PROVIDER[,PROVIDER...] Old.Ns.Type=NewAssembly:New.Ns.Type... [--verify]");

			var input = args[0];
			var providers = args[3].Split(',');
			var rules = args.Skip(4).ToArray();
			var missingFile = providers.Prepend(input).FirstOrDefault(path => !File.Exists(path));
			if (missingFile != null)
				return Fail("No such file: " + missingFile);
			var wrongRule = rules.FirstOrDefault(rule => !rule.Contains('='));
			if (wrongRule != null)
				return Fail("A rule is written Old.Ns.Type=NewAssembly:New.Ns.Type, not " + wrongRule);

			var state = input.IsPotentialCandidateForUpdating(args[2], providers);
			Console.WriteLine(state);
			if (state != AssemblyObsoleteAPIUsageState.RequiresUpdating)
				return 0;

			using (var resolver = new DefaultAssemblyResolver())
			{
				// The resolver's default "." and "bin" entries are dropped so that lookups go to
				// the folders of the files named on the command line.
				resolver.RemoveSearchDirectory(".");
				resolver.RemoveSearchDirectory("bin");
				foreach (var directory in providers.Append(input).Select(path => Path.GetDirectoryName(Path.GetFullPath(path))).Distinct())
					resolver.AddSearchDirectory(directory);

				using (var assembly = AssemblyDefinition.ReadAssembly(input, new ReaderParameters { AssemblyResolver = resolver }))
				{
					var configuration = new UpdaterConfiguration();
					foreach (var rule in rules.Select(rule => rule.Split('=', 2)))
						configuration.TypesToReplace.Add(new TypeReferenceUpdateConfig(ParseSpec(rule[0]), ParseSpec(rule[1])));

					var context = new UpdateContext { Assembly = assembly, Configuration = configuration, Listener = new LogListener(Console.Out), VerifyMode = verifyMode };
					new TypeReferenceUpdater().Execute(context);

					// In verify mode unforced rules only set NeedsUpdating, and nothing is
					// written.
					if (verifyMode)
					{
						Console.WriteLine(context.NeedsUpdating ? "Still needs updating." : "Needs no updating.");
						return 0;
					}

					Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[1])));
					assembly.Write(args[1]);
				}
			}

			return 0;
		}

		/// <summary>
		/// Text before ':' is the assembly, or null without a colon, in which case the spec matches
		/// any assembly. The first '/' segment splits at its last dot, so
		/// "NewLib:New.Ns.Widget/Part" gives Widget in New.Ns and NewLib, then Part with an empty
		/// namespace and Widget as its declaring type, from which it takes its assembly.
		/// </summary>
		static TypeReferenceSpec ParseSpec(string text)
		{
			var colon = text.IndexOf(':');
			var names = text.Substring(colon + 1).Split('/');
			var dot = names[0].LastIndexOf('.');
			var spec = new TypeReferenceSpec(dot < 0 ? "" : names[0].Substring(0, dot), names[0].Substring(dot + 1), colon < 0 ? null : text.Substring(0, colon));
			foreach (var nestedName in names.Skip(1))
				spec = new TypeReferenceSpec("", nestedName) { DeclaringType = spec };
			return spec;
		}

		static int Fail(string message)
		{
			Console.Error.WriteLine(message);
			return 1;
		}
	}
}
