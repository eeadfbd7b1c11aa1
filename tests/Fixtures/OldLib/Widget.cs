/*
 * Type the rules replace; its nesting matches New.Ns.Widget.
 */
namespace Old.Ns
{
	public class Widget
	{
		public class Part
		{
			public class Piece
			{
			}
		}

		public virtual string Describe() => "old widget";
	}
}
