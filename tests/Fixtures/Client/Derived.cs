/*
 * Client fixture that uses Old.Ns.Widget in each place the updater must reach: base type, plain,
 * array, generic, nested and doubly nested field types, property, parameter, local, a typeof
 * operand and a generic constraint. Its assembly carries the check-only 1.0 marker and
 * GlobalAttribute.
 */
using System;
using System.Collections.Generic;
using Old.Ns;

[assembly: UnityEngine.UnityAPICompatibilityVersion("1.0", true)]
[assembly: Global]

public class GlobalAttribute : Attribute
{
}

namespace UnityEngine
{
	public class UnityAPICompatibilityVersionAttribute : Attribute
	{
		public UnityAPICompatibilityVersionAttribute(string version, bool checkOnly)
		{
		}

		public UnityAPICompatibilityVersionAttribute(string version, string[] configurationAssembliesHashes)
		{
		}
	}
}

namespace Client
{
	public class Derived : Widget
	{
		public Widget Field;
		public Widget[] Array;
		public List<Widget> List;
		public Widget.Part Part;
		public Widget.Part.Piece Piece;

		public Widget Property { get; set; }

		public Widget Make(Widget parameter)
		{
			Widget local = parameter ?? new Widget();
			return local;
		}

		public Type Token() => typeof(Widget);

		public T Constrained<T>() where T : Widget => default;

		static void Main() => Console.WriteLine(new Derived().Make(null).Describe());
	}
}
