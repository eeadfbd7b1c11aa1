using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using System;
using System.Linq;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
	public abstract class AssemblyUpdaterStepBase : Visitor
	{
		protected UpdateContext updateContext;

		public void Execute(UpdateContext context)
		{
			updateContext = context;
			Visit(context.Assembly);
		}

		protected void ApplyUpdateIfNotInVerifyMode(Action update, bool forceUpdateRound)
		{
			if (updateContext.VerifyMode && !forceUpdateRound)
				updateContext.NeedsUpdating = true;
			else
				update();
		}

		/// <summary>
		/// The original scope when the target names no assembly; else the main module's reference to
		/// that assembly, or a new one that is not added to the module, so that Resolve() looks the
		/// target up through the module's resolver.
		/// </summary>
		protected IMetadataScope ResolveResolvingScope(TypeReferenceSpec target, IMetadataScope original)
		{
			if (target.Assembly == null)
				return original;

			var references = updateContext.Assembly.MainModule.AssemblyReferences;
			return references.FirstOrDefault(reference => reference.Name == target.Assembly) ?? new AssemblyNameReference(target.Assembly, null);
		}
	}
}
