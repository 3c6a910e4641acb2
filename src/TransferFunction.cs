using SharpDX;
using System.Collections.Generic;

namespace VoluRen
{
	/// <summary>Colour and opacity lookup, one entry for each 8-bit voxel value</summary>
	public class TransferFunction
	{
		public const int SIZE = 256;

		#region Constructors

		/// <summary>
		/// Takes RGB from the colour points and A from the W of the alpha points, each
		/// interpolated linearly between the control points around an entry.
		/// </summary>
		public TransferFunction(List<ControlPoint> colorPoints, List<ControlPoint> alphaPoints)
		{
			InterpolatedColors = new Vector4[SIZE];
			for (int i = 0; i < SIZE; i++)
			{
				var color = Interpolate(colorPoints, i);
				color.W = Interpolate(alphaPoints, i).W;
				InterpolatedColors[i] = color;
			}
		}

		#endregion

		public Vector4[] InterpolatedColors { get; private set; }

		/// <summary>The value at position i between the sorted control points</summary>
		private static Vector4 Interpolate(List<ControlPoint> points, int i)
		{
			for (int k = 1; k < points.Count; k++)
			{
				if (i <= points[k].Position)
				{
					var a = points[k - 1];
					var b = points[k];
					return Vector4.Lerp(a.Color, b.Color, (float)(i - a.Position) / (b.Position - a.Position));
				}
			}
			return points[points.Count - 1].Color;
		}

		public class ControlPoint
		{
			public ControlPoint(int position, Vector4 color)
			{
				Position = position;
				Color = color;
			}

			public int Position { get; private set; }
			public Vector4 Color { get; private set; }
		}
	}
}
