// Stand-in for the Unity.Cecil.Visitor library, which no package registry serves: a small working
// replacement, written from its callers in this project, that walks Mono.Cecil's object model.
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Unity.Cecil.Visitor
{
	public enum Role
	{
		Module,
		Type,
		NestedType,
		BaseType,
		Interface,
		GenericParameter,
		Constraint,
		Field,
		FieldType,
		Method,
		ReturnType,
		Parameter,
		ParameterType,
		Property,
		PropertyType,
		Body,
		Variable,
		VariableType,
		Operand,
		DeclaringType,
		GenericArgument,
		ElementType,
		ElementMethod
	}

	/// <summary>
	/// Data is the element that holds the visited one, Role its place there, and Parent the context
	/// the holder was visited with.
	/// </summary>
	public class Context
	{
		public Context(Role role, object data, Context parent)
		{
			Role = role;
			Data = data;
			Parent = parent;
		}

		public Role Role { get; }
		public object Data { get; }
		public Context Parent { get; }
	}

	/// <summary>
	/// Definitions are walked once, from the assembly; references met on the way go to the reference
	/// overloads and never to Visit(TypeDefinition) or Visit(MethodDefinition).
	/// </summary>
	public abstract class Visitor
	{
		public void Visit(AssemblyDefinition assembly)
		{
			foreach (var module in assembly.Modules)
			{
				var moduleContext = new Context(Role.Module, assembly, null);
				foreach (var type in module.Types)
					Visit(type, new Context(Role.Type, module, moduleContext));
			}
		}

		protected virtual void Visit(TypeDefinition typeDefinition, Context context)
		{
			VisitType(typeDefinition.BaseType, new Context(Role.BaseType, typeDefinition, context));
			foreach (var implementation in typeDefinition.Interfaces)
				VisitType(implementation.InterfaceType, new Context(Role.Interface, typeDefinition, context));
			VisitGenericParameters(typeDefinition, context);
			foreach (var field in typeDefinition.Fields)
				Visit(field, new Context(Role.Field, typeDefinition, context));
			foreach (var method in typeDefinition.Methods)
				Visit(method, new Context(Role.Method, typeDefinition, context));
			foreach (var property in typeDefinition.Properties)
				Visit(property, new Context(Role.Property, typeDefinition, context));
			foreach (var nestedType in typeDefinition.NestedTypes)
				Visit(nestedType, new Context(Role.NestedType, typeDefinition, context));
		}

		protected virtual void Visit(FieldDefinition fieldDefinition, Context context)
		{
			VisitType(fieldDefinition.FieldType, new Context(Role.FieldType, fieldDefinition, context));
		}

		protected virtual void Visit(FieldReference fieldReference, Context context)
		{
			if (fieldReference.IsDefinition)
				return;

			VisitType(fieldReference.DeclaringType, new Context(Role.DeclaringType, fieldReference, context));
			VisitType(fieldReference.FieldType, new Context(Role.FieldType, fieldReference, context));
		}

		protected virtual void Visit(MethodDefinition methodDefinition, Context context)
		{
			VisitType(methodDefinition.ReturnType, new Context(Role.ReturnType, methodDefinition, context));
			foreach (var parameter in methodDefinition.Parameters)
				Visit(parameter, new Context(Role.Parameter, methodDefinition, context));
			VisitGenericParameters(methodDefinition, context);
			if (!methodDefinition.HasBody)
				return;

			var body = methodDefinition.Body;
			var bodyContext = new Context(Role.Body, methodDefinition, context);
			foreach (var variable in body.Variables)
				Visit(variable, new Context(Role.Variable, body, bodyContext));
			foreach (var instruction in body.Instructions)
				VisitOperand(instruction, new Context(Role.Operand, instruction, bodyContext));
		}

		protected virtual void Visit(MethodReference methodReference, Context context)
		{
			if (methodReference.IsDefinition)
				return;

			if (methodReference is GenericInstanceMethod genericInstanceMethod)
			{
				foreach (var argument in genericInstanceMethod.GenericArguments)
					VisitType(argument, new Context(Role.GenericArgument, genericInstanceMethod, context));
				Visit(genericInstanceMethod.ElementMethod, new Context(Role.ElementMethod, genericInstanceMethod, context));
				return;
			}

			VisitType(methodReference.DeclaringType, new Context(Role.DeclaringType, methodReference, context));
			VisitType(methodReference.ReturnType, new Context(Role.ReturnType, methodReference, context));
			foreach (var parameter in methodReference.Parameters)
				Visit(parameter, new Context(Role.Parameter, methodReference, context));
		}

		protected virtual void Visit(PropertyDefinition propertyDefinition, Context context)
		{
			VisitType(propertyDefinition.PropertyType, new Context(Role.PropertyType, propertyDefinition, context));
		}

		protected virtual void Visit(ParameterDefinition parameterDefinition, Context context)
		{
			VisitType(parameterDefinition.ParameterType, new Context(Role.ParameterType, parameterDefinition, context));
		}

		protected virtual void Visit(VariableDefinition variableDefinition, Context context)
		{
			VisitType(variableDefinition.VariableType, new Context(Role.VariableType, variableDefinition, context));
		}

		protected virtual void Visit(GenericParameter genericParameter, Context context)
		{
			foreach (var constraint in genericParameter.Constraints)
				VisitType(constraint.ConstraintType, new Context(Role.Constraint, genericParameter, context));
		}

		protected virtual void Visit(GenericInstanceType genericInstanceType, Context context)
		{
			VisitType(genericInstanceType.ElementType, new Context(Role.ElementType, genericInstanceType, context));
			foreach (var argument in genericInstanceType.GenericArguments)
				VisitType(argument, new Context(Role.GenericArgument, genericInstanceType, context));
		}

		protected virtual void Visit(TypeReference typeReference, Context context)
		{
		}

		void VisitGenericParameters(IGenericParameterProvider provider, Context context)
		{
			foreach (var genericParameter in provider.GenericParameters)
				Visit(genericParameter, new Context(Role.GenericParameter, provider, context));
		}

		void VisitOperand(Instruction instruction, Context context)
		{
			switch (instruction.Operand)
			{
				case TypeReference typeReference:
					VisitType(typeReference, context);
					break;
				case MethodReference methodReference:
					Visit(methodReference, context);
					break;
				case FieldReference fieldReference:
					Visit(fieldReference, context);
					break;
			}
		}

		void VisitType(TypeReference type, Context context)
		{
			if (type is GenericInstanceType genericInstanceType)
				Visit(genericInstanceType, context);
			else if (type is TypeSpecification typeSpecification)
				VisitType(typeSpecification.ElementType, new Context(Role.ElementType, typeSpecification, context));
			else if (type != null)
				Visit(type, context);
		}
	}
}
