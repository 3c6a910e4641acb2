using System.Drawing;
using System.Windows.Forms;

namespace VoluRen
{
	/// <summary>Mouse movement and the key held down, fed by the window's events</summary>
	public class InputManagement
	{
		#region Constructors

		private InputManagement()
		{
			KeyPressed = Keys.None;
		}

		public static InputManagement Instance
		{
			get
			{
				if (_instance == null)
					_instance = new InputManagement();

				return _instance;
			}
		}

		#endregion

		/// <summary>The mouse's movement in pixels during the last frame</summary>
		public Point MouseDelta { get; private set; }

		public Keys KeyPressed { get; private set; }

		/// <summary>Called once a frame: hands on the movement since the previous call</summary>
		public void Update()
		{
			MouseDelta = _moved;
			_moved = Point.Empty;
		}

		#region Event Handlers

		public void OnMouseMove(object sender, MouseEventArgs e)
		{
			// The first move only sets the start position, so it gives no jump.
			if (_lastPosition.HasValue)
				_moved.Offset(e.X - _lastPosition.Value.X, e.Y - _lastPosition.Value.Y);
			_lastPosition = e.Location;
		}

		public void OnKeyDown(object sender, KeyEventArgs e)
		{
			KeyPressed = e.KeyCode;
		}

		public void OnKeyUp(object sender, KeyEventArgs e)
		{
			KeyPressed = Keys.None;
		}

		#endregion

		#region Member Variables
		private static InputManagement _instance;
		private Point? _lastPosition;
		private Point _moved;
		#endregion
	}
}
