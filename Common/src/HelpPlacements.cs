using System.Collections.Generic;

namespace Common
{
	/// <summary>
	/// List of possible placements of a help element.
	/// </summary>
	public static class HelpPlacements
	{
		/// <summary>
		/// Positions where a help element can be placed relative to its target.
		/// </summary>
		public enum HelpPlacement
		{
			/// <summary>
			/// Placement on the top/left side
			/// </summary>
			TopLeft,
			/// <summary>
			/// Placement on the top/center side
			/// </summary>
			TopCenter,
			/// <summary>
			/// Placement on the top/right side
			/// </summary>
			TopRight,
			/// <summary>
			/// Placement on the bottom/left side
			/// </summary>
			BottomLeft,
			/// <summary>
			/// Placement on the bottom/center side
			/// </summary>
			BottomCenter,
			/// <summary>
			/// Placement on the bottom/right side
			/// </summary>
			BottomRight,
			/// <summary>
			/// Placement in the center
			/// </summary>
			Center
		};
	};
}
