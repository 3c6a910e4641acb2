/*
 * Checks the transfer function's interpolation, the cutting of a box into a triangle fan, and the
 * volume singleton's loading and mouse-driven turning. The tests run one at a time because they
 * share the singletons' state.
 */
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VoluRen;
using Xunit;

// VolumeManagement and InputManagement are singletons.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TransferFunctionTests
{
	static TransferFunction.ControlPoint Point(int position, float r, float g, float b, float a)
	{
		return new TransferFunction.ControlPoint(position, new Vector4(r, g, b, a));
	}

	[Fact]
	public void HeadPresetTakesColourFromFirstListAndOpacityFromSecond()
	{
		var headColors = new List<TransferFunction.ControlPoint> { Point(0, 0, 0, 0, 1), Point(81, 0.91f, 0.7f, 0.61f, 1), Point(255, 0, 1, 0, 1) };
		var headAlphas = new List<TransferFunction.ControlPoint> { Point(0, 0, 0, 0, 0), Point(100, 0, 0, 0, 0), Point(110, 0, 0, 0, 0.5f),
			Point(111, 0, 0, 0, 0), Point(129, 0, 0, 0, 0), Point(130, 0, 0, 0, 1), Point(255, 0, 0, 0, 1) };
		var colors = new TransferFunction(headColors, headAlphas).InterpolatedColors;

		Assert.Equal(TransferFunction.SIZE, colors.Length);
		// Entry 110 matches the third alpha point exactly, so t = (110-100)/10 = 1 gives its W of
		// 0.5. Entry 111 is likewise the next point, with W 0.
		Assert.Equal(0.5f, colors[110].W, 5);
		Assert.Equal(0f, colors[111].W, 5);
		// 105 lies halfway between points 100 (W 0) and 110 (W 0.5), so t = 0.5 and W = 0.25.
		Assert.Equal(0.25f, colors[105].W, 5);
		// The cast drops W, so only the RGB taken from the colour list is compared.
		Assert.Equal(new Vector3(0.91f, 0.7f, 0.61f), (Vector3)colors[81]);
		Assert.Equal(new Vector3(0, 1, 0), (Vector3)colors[255]);
	}

	[Fact]
	public void FootPresetInterpolatesBetweenControlPoints()
	{
		var footPoints = new List<TransferFunction.ControlPoint> { Point(0, 0, 0, 0, 0), Point(28, 1, 0, 0, 1), Point(255, 1, 0, 0, 1) };

		// Entry 14 is halfway between 0 and 28, so every channel is 0.5 of the way from the first
		// point to the second.
		Assert.Equal(new Vector4(0.5f, 0, 0, 0.5f), new TransferFunction(footPoints, footPoints).InterpolatedColors[14]);
	}
}

public class SliceTests
{
	[Fact]
	public void CutsTheBoxIntoAFanAndMissesGiveNull()
	{
		var box = new VoluRen.BoundingBox(new Vector3(-1), new Vector3(1));
		// The plane z = 0 cuts the cube from -1 to 1 in a square, expected as four triangles that
		// each start at the centre.
		var triangles = new Slice(Vector3.UnitZ, 0).CreateProxyGeometry(box);

		Assert.Equal(12, triangles.Count);
		for (int i = 0; i < 12; i += 3)
			Assert.Equal(Vector3.Zero, triangles[i]);
		var corners = new[] { new Vector3(-1, -1, 0), new Vector3(-1, 1, 0), new Vector3(1, -1, 0), new Vector3(1, 1, 0) };
		// Sorting makes the test independent of the order in which the fan visits the four
		// corners.
		Assert.Equal(corners, triangles.Where((p, i) => i % 3 == 1).OrderBy(p => p.X).ThenBy(p => p.Y));

		// A plane at distance 5 lies outside the box.
		Assert.Null(new Slice(Vector3.UnitZ, 5).CreateProxyGeometry(box));

		// A plane that contains Z, as when the model is turned to be seen along X, still gives a
		// fan whose triangles all turn the same way.
		triangles = new Slice(Vector3.UnitX, 0).CreateProxyGeometry(box);
		for (int i = 0; i < 12; i += 3)
			Assert.True(Vector3.Dot(Vector3.Cross(triangles[i + 1] - triangles[i], triangles[i + 2] - triangles[i]), Vector3.UnitX) > 0);
	}
}

public class VolumeManagementTests
{
	[Fact]
	public void ProcessVolumeCompilesTheShadersAndKeepsBothViews()
	{
		// Relative paths resolve against the current directory, so this points them at the test's
		// output folder.
		Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
		var path = Path.GetTempFileName();
		// 8×8×8 voxels at one byte each; the cast wraps the values to 0–255.
		File.WriteAllBytes(path, Enumerable.Range(0, 512).Select(i => (byte)i).ToArray());

		var meta = new VolumeManagement.VolumeMetaData(1, path, 8, 8, 8);
		var device = new Device(DriverType.Hardware);
		VolumeManagement.Instance.ProcessVolume(meta, device);
		var gradient = VolumeManagement.Instance.FilteredGradientTextureSrv;
		var transfer = VolumeManagement.Instance.TransferFunctionSrv;

		// Loading another volume releases the views of the one before.
		VolumeManagement.Instance.ProcessVolume(meta, device);
		File.Delete(path);

		Assert.True(gradient.IsDisposed && transfer.IsDisposed);
		Assert.False(VolumeManagement.Instance.FilteredGradientTextureSrv.IsDisposed);
		Assert.False(VolumeManagement.Instance.TransferFunctionSrv.IsDisposed);
	}

	/// <summary>One frame of the start's timer, after the mouse has moved to x</summary>
	static void Frame(int x)
	{
		// Y stays at 10, so only horizontal movement is produced.
		InputManagement.Instance.OnMouseMove(null, new MouseEventArgs(MouseButtons.Left, 0, x, 10, 0));
		InputManagement.Instance.Update();
		VolumeManagement.Instance.UpdateModelMatrix();
	}

	[Fact]
	public void AltDragTurnsTheModelAndPlainDragDoesNot()
	{
		var input = InputManagement.Instance;
		// KeyCode strips the Alt modifier, so KeyPressed becomes Keys.Menu.
		var alt = new KeyEventArgs(Keys.Menu | Keys.Alt);
		input.OnKeyDown(null, alt);
		Frame(500);                             // the first move gives no jump
		Assert.Equal(Matrix.Identity, VolumeManagement.Instance.ModelMatrix);

		input.OnKeyUp(null, alt);
		Assert.Equal(Keys.None, input.KeyPressed);
		// This 100-pixel move happens with no key held, but it still moves the start position to
		// 600.
		Frame(600);
		Assert.Equal(Matrix.Identity, VolumeManagement.Instance.ModelMatrix);

		input.OnKeyDown(null, alt);
		Frame(700);
		input.Update();                         // a frame with no movement turns no further
		VolumeManagement.Instance.UpdateModelMatrix();
		// Only the 100-pixel move from 600 to 700 turns the model, by -1 radian about Y; the empty
		// second frame adds nothing.
		Assert.Equal(Matrix.RotationY(-1), VolumeManagement.Instance.ModelMatrix);
	}
}
