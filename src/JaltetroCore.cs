using System.Diagnostics;

namespace Jaltetro.Core
{
	/// <summary>
	/// The settings and state of one embedded child program.
	/// </summary>
	public class JaltetroCore
	{
		// Size and place of the child window in the host window.
		public int Width { get; set; }

		public int Height { get; set; }

		public int Left { get; set; }

		public int Top { get; set; }

		// Sent to the child in its settings line.
		public string ApplicationId { get; set; }

		public string LocationName { get; set; }

		public string AdsType { get; set; }

		// Issued at each full launch; a child that sends it back is restarted.
		public string Guid { get; set; }

		// The core's index in the helper's cores and processes, set at each full launch.
		public int Id { get; set; }

		// The running child program.
		public Process Process { get; set; }
	}
}
