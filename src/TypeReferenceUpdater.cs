/*
 * Rewrites type references in an assembly according to the configured TypesToReplace rules, as one
 * visitor step. Each Visit override inspects one place a type can appear, such as a base type,
 * field declaring or field type, generic arguments, or return and declaring types. The others are
 * property, parameter and local types, generic constraints and instruction operands. Each override
 * looks up a rule with MatchingConfigurationFor and sends the change through
 * ApplyUpdateIfNotInVerifyMode with the rule's ForceUpdateRound. ApplyTypeReferenceUpdating
 * builds, resolves and imports the target type, keeping the original reference when resolution
 * fails. A nested type also matches through its nearest enclosing type that has a rule, and its
 * nesting path is carried over to the target.
 */
using APIUpdater.Framework.Configuration;
using 
AssemblyUpdater.Extensions;
using 
APIUpdater.Framework.Log;
using 
APIUpdater.Framework.Util;
using 
Mono.Cecil;
using 
Mono.Cecil.Cil;
using 
System;
using 
System.Linq;
using 
Unity.Cecil.Visitor;

namespace 
AssemblyUpdater.Steps
{
	public class TypeReferenceUpdater : AssemblyUpdaterStepBase
	{
		protected override void Visit(TypeDefinition typeDefinition, Context context)
		{
			// The base type is checked before base.Visit walks into the type's members.
			var matchConfig = MatchingConfigurationFor(typeDefinition.BaseType);
			if (matchConfig != null)
			{
				ApplyUpdateIfNotInVerifyMode(() =>
				{
					var old = typeDefinition.BaseType.FullName;
					typeDefinition.BaseType = ApplyTypeReferenceUpdating(matchConfig, typeDefinition.BaseType);
					updateContext.Listener.Log(LogLevel.Verbose, "Type reference '{0}' replaced with '{1}' as base type of '{2}'.", old, typeDefinition.BaseType.FullName, typeDefinition.FullName);
				}, matchConfig.ForceUpdateRound);
			}

			base.Visit(typeDefinition, context);
		}

		protected override void Visit (FieldReference fieldReference, Context context)
		{
			var declaringType = fieldReference.DeclaringType;
			var matchConfig = MatchingConfigurationFor(declaringType);
			if (matchConfig == null)
			{
				base.Visit(fieldReference, context);
				return;
			}

			// When a rule matches, base.Visit is not called, so the field reference's own children
			// are not visited by this step.
			ApplyUpdateIfNotInVerifyMode(() =>
			{
				var old = fieldReference.DeclaringType.FullName;
				fieldReference.DeclaringType = ApplyTypeReferenceUpdating(matchConfig, declaringType);
				updateContext.Listener.Log(LogLevel.Verbose, "Type reference '{0}' replaced with '{1}' in '{2}'.", old, fieldReference.DeclaringType.FullName, context.ReferenceSiteDetails());
			}, matchConfig.ForceUpdateRound);
		}

		protected override void Visit (FieldDefinition fieldDefinition, Context context)
		{
			var fieldType = fieldDefinition.FieldType;
			// GetElementType lets a field of type A[] match a rule for A. The full field type is
			// still what gets passed on, and ApplyTypeReferenceUpdating ends with
			// WithSameTypeModifiersAs on it.
			var matchConfig = MatchingConfigurationFor(fieldType.GetElementType());
			if (matchConfig == null)
			{
				base.Visit(fieldDefinition, context);
				return;
			}

			ApplyUpdateIfNotInVerifyMode(() =>
			{
				var old = fieldDefinition.FieldType.FullName;

				fieldDefinition.FieldType = ApplyTypeReferenceUpdating(matchConfig, fieldType);
				updateContext.Listener.Log(LogLevel.Verbose, "Type reference '{0}' replaced with '{1}' as the field type of '{2}'.", old, fieldDefinition.FieldType.FullName, fieldDefinition);
			}, matchConfig.ForceUpdateRound);
		}

		protected override void Visit (GenericInstanceType genericInstanceType, Context context)
		{
			// No base visit here. Each matching generic argument is replaced in place by index.
			for (var i = 0; i < genericInstanceType.GenericArguments.Count; i++)
			{
				var matchConfig = MatchingConfigurationFor(genericInstanceType.GenericArguments[i]);
				if (matchConfig == null)
					continue;

				// A C# for-loop variable is shared by all iterations, so each closure needs its
				// own copy of the index in case the delegate runs after the loop moves on.
				var currentIndex = i;
				ApplyUpdateIfNotInVerifyMode(() => 
				{
					var old = genericInstanceType.GenericArguments[currentIndex].FullName;
					// The text is captured before the argument is replaced, so the log names the
					// generic instance as it looked beforehand.
					var genericInstanceTypeToString = genericInstanceType.ToString();
					genericInstanceType.GenericArguments[currentIndex] = ApplyTypeReferenceUpdating(matchConfig, genericInstanceType.GenericArguments[currentIndex]);
					updateContext.Listener.Log(LogLevel.Verbose, "Type reference '{0}' replaced with '{1}' as a generic parameter type in '{2}'.", old, genericInstanceType.GenericArguments[currentIndex].FullName, genericInstanceTypeToString);
				}, matchConfig.ForceUpdateRound);
			}
		}

		protected override void Visit(MethodDefinition methodDefinition, Context context)
		{
			// Members are visited first; the return type is replaced afterwards, and the log runs
			// before the assignment so it still shows the old name.
			base.Visit(methodDefinition, context);

			var matchConfig = MatchingConfigurationFor(methodDefinition.ReturnType.GetElementType());
			if (matchConfig == null)
				return;

			ApplyUpdateIfNotInVerifyMode(() =>
			{
				var updatedReturnType = ApplyTypeReferenceUpdating(matchConfig, methodDefinition.ReturnType);
				updateContext.Listener.Log(LogLevel.Verbose, "Type reference '{0}' replaced with '{1}' as the return type of '{2}'.", methodDefinition.ReturnType.FullName, updatedReturnType.FullName, methodDefinition.FullName);
				methodDefinition.ReturnType = updatedReturnType;
			}, matchConfig.ForceUpdateRound);
		}

		protected override void Visit (MethodReference methodReference, Context context)
		{
			// Generic method instances that are not definitions only go to base.Visit; their
			// return and declaring types are not rewritten here.
			if (methodReference.IsGenericInstance && !methodReference.IsDefinition)
			{
				base.Visit(methodReference, context);
				return;
			}

			TypeReferenceUpdateConfig matchConfig;

			matchConfig = MatchingConfigurationFor(methodReference.ReturnType);
			if (matchConfig != null)
			{
				// matchConfig is reassigned below for the declaring type, and a lambda captures
				// the variable, not its value. Without this copy, a delegate run later would apply
				// the declaring-type rule to the return type.
				var localConfig = matchConfig;
				ApplyUpdateIfNotInVerifyMode (() =>
				{
					TypeReference updatedReturnType = ApplyTypeReferenceUpdating (localConfig, methodReference.ReturnType);
					updateContext.Listener.Log(LogLevel.Verbose, "Type reference '{0}' replaced with '{1}' as return type of '{2}' in '{3}'.", methodReference.ReturnType.FullName, updatedReturnType.FullName, methodReference, context.ReferenceSiteDetails());
					methodReference.ReturnType = updatedReturnType;
				}, matchConfig.ForceUpdateRound);
			}

			matchConfig = MatchingConfigurationFor(methodReference.DeclaringType);
			if (matchConfig != null)
			{
				ApplyUpdateIfNotInVerifyMode (() => 
				{
					TypeReference updatedDeclaringType = ApplyTypeReferenceUpdating (matchConfig, methodReference.DeclaringType);
					updateContext.Listener.Log(LogLevel.Verbose, "Type reference '{0}' replaced with '{1}' as the declaring type of '{2}' in '{3}'.", methodReference.DeclaringType.FullName, updatedDeclaringType.FullName, methodReference, context.ReferenceSiteDetails());
					methodReference.DeclaringType = updatedDeclaringType;
				}, matchConfig.ForceUpdateRound);
			}

			base.Visit (methodReference, context);
		}

		protected override void Visit(PropertyDefinition propertyDefinition, Context context)
		{
			base.Visit(propertyDefinition, context);

			var matchConfig = MatchingConfigurationFor(propertyDefinition.PropertyType.GetElementType());
			if (matchConfig == null)
				return;

			ApplyUpdateIfNotInVerifyMode(() =>
			{
				var updatedPropertyType = ApplyTypeReferenceUpdating(matchConfig, propertyDefinition.PropertyType);
				updateContext.Listener.Log(LogLevel.Verbose, "Type reference '{0}' replaced with '{1}' as the property type of '{2}'.", propertyDefinition.PropertyType.FullName, updatedPropertyType.FullName, propertyDefinition);
				propertyDefinition.PropertyType = updatedPropertyType;
			}, matchConfig.ForceUpdateRound);
		}

		protected override void Visit(ParameterDefinition parameterDefinition, Context context)
		{
			var matchConfig = MatchingConfigurationFor(parameterDefinition.ParameterType.GetElementType());
			if (matchConfig == null)
			{
				base.Visit(parameterDefinition, context);
				return;
			}

			// The new type is built outside the delegate, so resolution runs, and a failure is
			// logged, even when the update itself is not applied.
			var newType = ApplyTypeReferenceUpdating (matchConfig, parameterDefinition.ParameterType);
			ApplyUpdateIfNotInVerifyMode(() =>
			{
				updateContext.Listener.Log(LogLevel.Verbose, "Type reference '{0}' replaced with '{1}' in '{2}' parameter type of {3}.", parameterDefinition.ParameterType.FullName, newType.FullName, parameterDefinition.Name, parameterDefinition.Method);
				parameterDefinition.ParameterType = newType;
			}, matchConfig.ForceUpdateRound);
		}

		protected override void Visit (VariableDefinition variableDefinition, Context context)
		{
			var matchConfig = MatchingConfigurationFor (variableDefinition.VariableType.GetElementType ());
			if (matchConfig == null) {
				base.Visit(variableDefinition, context);
				return;
			}

			var newType = ApplyTypeReferenceUpdating (matchConfig, variableDefinition.VariableType);
			ApplyUpdateIfNotInVerifyMode(() =>
			{
				updateContext.Listener.Log(LogLevel.Verbose, "Type reference '{0}' replaced with '{1}' as type of local variable in '{2}'.", variableDefinition.VariableType.FullName, newType.FullName, context.ReferenceSiteDetails());
				variableDefinition.VariableType = newType;
			}, matchConfig.ForceUpdateRound);
		}
		protected override void Visit (GenericParameter genericParameter, Context context)
		{
			// Each generic constraint is checked on its own, with the index copied for the closure
			// as in the generic-argument case. base.Visit is not called.
			for (var i = 0; i < genericParameter.Constraints.Count; i++)
			{
				var matchConfig = MatchingConfigurationFor(genericParameter.Constraints[i].ConstraintType);
				if (matchConfig == null)
					continue;

				var currentIndex = i;
				ApplyUpdateIfNotInVerifyMode(() =>
				{
					var newGenericConstraint = ApplyTypeReferenceUpdating(matchConfig, genericParameter.Constraints[currentIndex].ConstraintType);
					updateContext.Listener.Log(LogLevel.Verbose, "Type reference '{0}' replaced with '{1}' in generic constraint of '{2}'.", genericParameter.Constraints[currentIndex].ConstraintType.FullName, newGenericConstraint.FullName, genericParameter.Owner.HumanReadableName());
					genericParameter.Constraints[currentIndex].ConstraintType = newGenericConstraint;
				}, matchConfig.ForceUpdateRound);
			}
		}

		protected override void Visit(TypeReference typeReference, Context context)
		{
			// Only references used as an instruction operand are handled here, and in that role
			// context.Data is expected to be the Instruction whose Operand gets replaced.
			if (context.Role != Role.Operand)
			{
				return;
			}

			var matchConfig = MatchingConfigurationFor(typeReference);
			if (matchConfig == null)
				return;

			ApplyUpdateIfNotInVerifyMode(() =>
			{
				var instruction = (Instruction)context.Data;
				var newType = ApplyTypeReferenceUpdating(matchConfig, typeReference);
				updateContext.Listener.Log(LogLevel.Verbose, "Type reference '{0}' replaced with '{1}' in '{2}'.", typeReference.FullName, newType.FullName, context.ReferenceSiteDetails());
				instruction.Operand = newType;
			}, matchConfig.ForceUpdateRound);
		}

		TypeReference ApplyTypeReferenceUpdating(TypeReferenceUpdateConfig config, TypeReference typeReference)
		{
			// The target reference is created in the source reference's module, with a scope
			// chosen by ResolveResolvingScope from the target and the old scope.
			var newScope = ResolveResolvingScope(config.Target, typeReference.Scope);

			var newTypeReference = config.Target.AsTypeReference(typeReference.Module, newScope);

			var resolved = newTypeReference.Resolve();
			if (resolved == null)
			{
				// On failure the original reference comes back, so callers reassign the same type
				// and nothing changes apart from this log entry.
				updateContext.Listener.Log(LogLevel.Important, "Failed to resolve type '{0}' referenced in configuration: {1}", typeReference, config);
				return typeReference;
			}

			// The resolved type is imported into the assembly's main module.
			var imported = updateContext.Assembly.MainModule.ImportReference(resolved);

			return imported.WithSameTypeModifiersAs(typeReference);
		}

		TypeReferenceUpdateConfig MatchingConfigurationFor(TypeReference type)
		{
			if (type == null)
				return null;

			// Type and spec are walked outward in lockstep through declaring types. nestedSpec
			// trails one level behind currentSpec, and referencedSpec keeps the innermost spec.
			var currentSpec = type.AsReferenceSpec();
			var referencedSpec = currentSpec;

			var nestedSpec = currentSpec;

			var originalType = type;
			while (type != null)
			{
				// SingleOrDefault throws if two rules match the same spec.
				var matchingConfig = updateContext.Configuration.TypesToReplace.SingleOrDefault(c => c.Source.Matches(currentSpec));
				if (matchingConfig != null)
				{   
					// This cuts the spec chain just below the matched type. Trace with rule A→B
					// and type A/Inner: the first pass fails on A/Inner, the second matches A, and
					// then the Inner spec's link to A is removed, leaving referencedSpec as plain
					// Inner. For a direct match it clears the type's own declaring link before the
					// rule is returned as is.
					nestedSpec.DeclaringType = null;
					// For a nested match a rule is built on the fly, e.g. with rule A→B and type
					// A/Inner the rule becomes A/Inner→B/Inner, forced when A→B is.
					return originalType == type ? matchingConfig : new TypeReferenceUpdateConfig (Concat (matchingConfig.Source, referencedSpec), Concat (matchingConfig.Target, referencedSpec)) { ForceUpdateRound = matchingConfig.ForceUpdateRound };
				}

				type = type.DeclaringType;
				nestedSpec = currentSpec;
				currentSpec = currentSpec.DeclaringType;
			}

			return null;
		}

		TypeReferenceSpec Concat(TypeReferenceSpec root, TypeReferenceSpec remainder)
		{
			// Builds a spec from the remainder, climbs to its outermost declaring spec, and
			// attaches a spec built from root above it. For example, root B with remainder Inner
			// gives B/Inner, and with remainder X/Y it gives B/X/Y.
			var result = new TypeReferenceSpec(remainder);
			var next = result;
			while (next.HasDeclaringType)
				next = next.DeclaringType;

			var realRoot = new TypeReferenceSpec(root);
			next.DeclaringType = realRoot;
			return result;
		}
	}
}
