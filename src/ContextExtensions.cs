using Mono.Cecil;
using 
Mono.Cecil.Cil;
using 
Unity.Cecil.Visitor;
using 
APIUpdater.Framework.Util;

namespace 
AssemblyUpdater.Extensions
{
	public static class ContextExtensions
	{
		/// <summary>
		/// Only valid when the parent context's data is a MethodDefinition; any other parent throws
		/// an InvalidCastException.
		/// </summary>
		public static MethodBody AsMethodBody(this Context self)
		{
			return ((MethodDefinition)self.Parent.Data).Body;
		}

		/// <summary>
		/// Names the nearest method, field, property or type up the context chain.
		/// </summary>
		public static string ReferenceSiteDetails(this Context self)
		{
			for (var context = self; context != null; context = context.Parent)
			{
				if (context.Data is IMemberDefinition member)
					return member.FullName;
			}

			return null;
		}
	}
}
