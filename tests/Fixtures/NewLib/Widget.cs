/*
 * Target of the rules, mirroring Old.Ns.Widget's nesting.
 */
namespace New.Ns
{
	public class Widget
	{
		public class Part
		{
			public class Piece
			{
			}
		}

		public virtual string Describe() => "new widget";
	}
}
