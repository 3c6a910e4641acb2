/*
 * Reads a volume's preset, raw file and size from the command line and processes it on a hardware
 * device before the window opens. A 16 ms timer then hands the mouse movement gathered by the
 * window's events on to the model matrix once each tick.
 */
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using System;
using System.Windows.Forms;

namespace VoluRen
{
	static class Program
	{
		/// <summary>Processes the volume, then turns the model each frame until the window is closed</summary>
		[STAThread]
		static void Main(string[] args)
		{
			// Any other argument count prints the usage and exits; a non-numeric number makes
			// int.Parse throw.
			if (args.Length != 5)
			{
				Console.WriteLine("usage: VoluRen <preset 0-3> <raw file> <width> <height> <depth>");
				return;
			}

			var meta = new VolumeManagement.VolumeMetaData(int.Parse(args[0]), args[1], int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]));
			var form = new Form { Text = "VoluRen" };
			VolumeManagement.Instance.ProcessVolume(meta, new Device(DriverType.Hardware));

			form.MouseMove += InputManagement.Instance.OnMouseMove;
			form.KeyDown += InputManagement.Instance.OnKeyDown;
			form.KeyUp += InputManagement.Instance.OnKeyUp;

			var timer = new Timer { Interval = 16 };
			timer.Tick += (sender, e) =>
			{
				// Update must come first so the matrix turns by this tick's movement, not the
				// previous one's.
				InputManagement.Instance.Update();
				VolumeManagement.Instance.UpdateModelMatrix();
			};
			timer.Start();

			Application.Run(form);
		}
	}
}
