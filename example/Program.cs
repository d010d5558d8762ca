using System;
using System.Windows;

namespace Jaltetro.Core
{
	/// <summary>
	/// An example host program: one window with two children side by side.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static void Main()
		{
			var application = new Application();
			var window = new Window { Title = "Jaltetro example", Width = 840, Height = 360 };

			// The helper needs the window's handle, which exists from SourceInitialized on.
			window.SourceInitialized += (sender, e) => new JaltetroHelper(window, 30, "Jaltetro.Example", "1.0",
				new JaltetroCore { Width = 400, Height = 300, Left = 0, ApplicationId = "app1", LocationName = "left", AdsType = "banner" },
				new JaltetroCore { Width = 400, Height = 300, Left = 410, ApplicationId = "app2", LocationName = "right", AdsType = "banner" });

			application.Run(window);
		}
	}
}
