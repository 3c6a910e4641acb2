using SharpDX;

namespace VoluRen
{
	/// <summary>Axis-aligned box; bit 0 of a corner's index is z, bit 1 is y and bit 2 is x</summary>
	public class BoundingBox
	{
		public BoundingBox(Vector3 minimum, Vector3 maximum)
		{
			Vertices = new Vector3[8];
			for (int i = 0; i < 8; i++)
			{
				Vertices[i] = new Vector3(
					(i & 4) != 0 ? maximum.X : minimum.X,
					(i & 2) != 0 ? maximum.Y : minimum.Y,
					(i & 1) != 0 ? maximum.Z : minimum.Z);
			}
		}

		public Vector3[] Vertices { get; private set; }
	}
}
