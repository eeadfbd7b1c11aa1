/*
 * Runs TypeReferenceUpdater on the Client fixture with one rule that maps Old.Ns.Widget from any
 * assembly to a New.Ns type in NewLib. The tests inspect the resulting module. They cover the base
 * type, array, nested and doubly nested field types, and verify mode with and without a forced
 * rule. They also cover a target that cannot be resolved, and whether the visitor's Context leads
 * back to the method body that holds a variable or an operand.
 */
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using AssemblyUpdater.Extensions;
using AssemblyUpdater.Steps;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Cecil.Visitor;
using Xunit;

namespace AssemblyUpdater.Tests
{
	public class TypeReferenceUpdaterTests
	{
		[Fact]
		public void RewritesEveryReferenceToTheOldType()
		{
			var stream = new MemoryStream();
			// Writing and rereading checks that the rewrite survives serialization.
			Update("Widget").Assembly.Write(stream);
			stream.Position = 0;
			var module = ModuleDefinition.ReadModule(stream);
			var derived = module.GetType("Client.Derived");

			Assert.Equal("New.Ns.Widget", derived.BaseType.FullName);
			Assert.Equal("New.Ns.Widget[]", derived.Fields.Single(field => field.Name == "Array").FieldType.FullName);
			Assert.Equal("New.Ns.Widget/Part", derived.Fields.Single(field => field.Name == "Part").FieldType.FullName);
			// No reference to the old namespace may remain, nested ones such as Old.Ns.Widget/Part
			// included.
			Assert.DoesNotContain(module.GetTypeReferences(), type => type.FullName.StartsWith("Old.Ns"));
		}

		[Fact]
		public void DoublyNestedReferenceKeepsItsWholeChain()
		{
			var derived = Update("Widget").Assembly.MainModule.GetType("Client.Derived");

			// Piece sits two levels deep, so the whole Widget/Part chain must move to the new
			// type.
			Assert.Equal("New.Ns.Widget/Part/Piece", derived.Fields.Single(field => field.Name == "Piece").FieldType.FullName);
		}

		[Fact]
		public void VerifyModeAppliesOnlyForcedRulesAndReportsTheRest()
		{
			// Without a forced rule, verify mode leaves the base type unchanged and sets
			// NeedsUpdating.
			var verified = Update("Widget", verifyMode: true);
			Assert.True(verified.NeedsUpdating);
			Assert.Equal("Old.Ns.Widget", verified.Assembly.MainModule.GetType("Client.Derived").BaseType.FullName);

			var forced = Update("Widget", verifyMode: true, forceUpdateRound: true);
			Assert.Equal("New.Ns.Widget", forced.Assembly.MainModule.GetType("Client.Derived").BaseType.FullName);
			Assert.Equal("New.Ns.Widget/Part", forced.Assembly.MainModule.GetType("Client.Derived").Fields.Single(field => field.Name == "Part").FieldType.FullName);
		}

		[Fact]
		public void UnresolvedTargetLeavesTheReferenceAndLogsIt()
		{
			var log = new StringWriter();
			// NewLib defines no New.Ns.Missing, so the reference stays and an Important line names
			// the old type.
			var context = Update("Missing", log: log);

			Assert.Equal("Old.Ns.Widget", context.Assembly.MainModule.GetType("Client.Derived").BaseType.FullName);
			Assert.Contains("Important: Failed to resolve type 'Old.Ns.Widget'", log.ToString());
		}

		[Fact]
		public void VariablesAndOperandsReachTheirMethodBody()
		{
			var collector = new BodyCollector();
			// This uses the visitor alone, without the updater; each find records whether
			// AsMethodBody on its context gives the body that holds it.
			collector.Visit(AssemblyDefinition.ReadAssembly(Path.Combine(AppContext.BaseDirectory, "Client.dll")));

			Assert.Contains(collector.Found, found => found.Item1 is VariableDefinition);
			Assert.Contains(collector.Found, found => found.Item1 is Instruction);
			Assert.All(collector.Found, found => Assert.True(found.Item2));
		}

		/// <summary>
		/// Each call reads Client.dll afresh, so tests never share a modified assembly; the
		/// resolver searches the test output folder, where NewLib.dll lies.
		/// </summary>
		static UpdateContext Update(string targetName, bool verifyMode = false, bool forceUpdateRound = false, TextWriter log = null)
		{
			var resolver = new DefaultAssemblyResolver();
			resolver.AddSearchDirectory(AppContext.BaseDirectory);
			var path = Path.Combine(AppContext.BaseDirectory, "Client.dll");
			var configuration = new UpdaterConfiguration();
			var rule = new TypeReferenceUpdateConfig(new TypeReferenceSpec("Old.Ns", "Widget"), new TypeReferenceSpec("New.Ns", targetName, "NewLib"));
			rule.ForceUpdateRound = forceUpdateRound;
			configuration.TypesToReplace.Add(rule);
			var context = new UpdateContext
			{
				Assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters { AssemblyResolver = resolver }),
				Configuration = configuration,
				Listener = new LogListener(log ?? TextWriter.Null),
				VerifyMode = verifyMode
			};
			new TypeReferenceUpdater().Execute(context);
			return context;
		}

		class BodyCollector : Visitor
		{
			public readonly List<(object, bool)> Found = new List<(object, bool)>();

			protected override void Visit(VariableDefinition variableDefinition, Context context)
			{
				Found.Add((variableDefinition, context.AsMethodBody().Variables.Contains(variableDefinition)));
			}

			protected override void Visit(TypeReference typeReference, Context context)
			{
				if (context.Role == Role.Operand)
					Found.Add((context.Data, context.AsMethodBody().Instructions.Contains((Instruction)context.Data)));
			}
		}
	}
}
