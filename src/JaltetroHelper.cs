/*
 * Starts one copy of a child executable per JaltetroCore, reparents each child's main window into
 * a host WPF window, places it at the core's stored Left, Top, Width and Height, and sends it a
 * space-separated settings string in a copy-data message. Construction hooks the host's message
 * procedure and launches every child through Update(). Later, a child can send back its Guid to be
 * relaunched alone, or callers can use Refresh, MoveJaltetro and Close. AppProcesses and
 * jaltetroCores are parallel arrays: slot i of AppProcesses holds the process for core i, and each
 * core's Id records that i.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;


namespace Jaltetro.Core
{
	/// <summary>
	/// Launches one child program per JaltetroCore, embeds each child window in the host window,
	/// and kills them all when the host window closes.
	/// </summary>
	public class JaltetroHelper
	{
		/// <summary>
		/// Filled by OpenExternProcess, so it stays null until the first launch inside the
		/// constructor has run.
		/// </summary>
		private Process[] AppProcesses { get; set; }

		private Window mainWindow = null;

		private JaltetroCore[] jaltetroCores = null;

		/// <summary>
		/// Passed to each child as the fifth field of its settings string and not used for any wait
		/// in this class.
		/// </summary>
		private int sleepTime = 0;

		private string ApplicationName;

		private string Version;

		public JaltetroHelper(int sleepTimeSeconds, string applicationName, string version, params JaltetroCore[] jaltetros)
		{
			// Reads Application.Current.MainWindow, so the application's main window must already
			// be set when this overload runs.
			this.mainWindow = Application.Current.MainWindow;
			this.jaltetroCores = jaltetros;
			this.sleepTime = sleepTimeSeconds;
			this.ApplicationName = applicationName;
			this.Version = version;

			// Subscribes before launching, so children started by the call below are killed when
			// the host closes.
			this.mainWindow.Closed += MainWindow_Closed;
			// Runs synchronously, so the whole first launch, with all its waits, happens inside
			// the constructor, and the host window needs its native handle by then.
			MainWindow_Loaded();
		}

		public JaltetroHelper(Window window, int sleepTimeSeconds, string applicationName, string version,
			params JaltetroCore[] jaltetros)
		{
			this.mainWindow = window;
			this.jaltetroCores = jaltetros;
			this.sleepTime = sleepTimeSeconds;
			this.ApplicationName = applicationName;
			this.Version = version;


			this.mainWindow.Closed += MainWindow_Closed;
			MainWindow_Loaded();
		}

		/// <summary>
		/// Moves the live child window when there is one, and in every case stores the position in
		/// the core so the next launch reapplies it; for example, MoveJaltetro(1, 200, 50) records
		/// Left 200 and Top 50 for core 1 even while child 1 has no window.
		/// </summary>
		public void MoveJaltetro(int jaltetroIndex, int left, int top)
		{

			if (AppProcesses[jaltetroIndex] != null && AppProcesses[jaltetroIndex].MainWindowHandle != IntPtr.Zero)
			{
				Win32API.MoveWindow(
					AppProcesses[jaltetroIndex].MainWindowHandle,
					left,
					top,
					jaltetroCores[jaltetroIndex].Width,
					jaltetroCores[jaltetroIndex].Height,
					true);
			}

			jaltetroCores[jaltetroIndex].Left = left;
			jaltetroCores[jaltetroIndex].Top = top;
		}

		/// <summary>
		/// Kills each child that still has a main window; any exception from Kill is swallowed so
		/// the remaining children are still handled.
		/// </summary>
		private void MainWindow_Closed(object sender, EventArgs e)
		{
			foreach (Process p in AppProcesses)
			{
				if (p != null && p.MainWindowHandle != IntPtr.Zero)
				{
					try
					{
						p.Kill();
					}
					catch
					{
					}
				}
			}
		}


		private void MainWindow_Loaded()
		{
			WindowInteropHelper interopMain = new WindowInteropHelper(this.mainWindow);
			HwndSource hwndSource = HwndSource.FromHwnd(interopMain.Handle);
			hwndSource.AddHook(MainWindowProc);

			Update();
		}

		private IntPtr MainWindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			// A child replies with a copy-data message whose string is its core's Guid, and a
			// match relaunches only that core; unknown Guids are ignored, and handled stays false
			// so WPF keeps processing the message.
			if (msg == 74)
			{
				Win32API.COPYDATASTRUCT copyData = (Win32API.COPYDATASTRUCT)Marshal.PtrToStructure(lParam,
					typeof(Win32API.COPYDATASTRUCT));
				string guid = copyData.lpData;

				// Guids are regenerated on every full launch, so a Guid from a child of an earlier
				// launch no longer matches.
				var core = jaltetroCores.FirstOrDefault(a => a.Guid == guid);
				if (core != null)
				{
					Update(core);
				}
			}


			return IntPtr.Zero;
		}

		public void Refresh(int index)
		{
			// Only the upper bound is checked, so index must not be negative.
			if (jaltetroCores != null && jaltetroCores.Length > index)
			{
				var core = jaltetroCores[index];
				Update(core);
			}
		}

		/// <summary>
		/// Full relaunch that kills all current children, starts a fresh set and embeds them in
		/// order, all on the calling thread.
		/// </summary>
		public void Update()
		{
			if (AppProcesses != null)
			{
				foreach (Process p in AppProcesses)
				{
					if (p != null && p.MainWindowHandle != IntPtr.Zero)
					{
						try
						{
							p.Kill();
						}
						catch
						{
						}
					}
				}
			}

			// clears the working set
			GC.Collect();
			GC.WaitForPendingFinalizers();

			var interop = new WindowInteropHelper(this.mainWindow);

			// Replaces AppProcesses with a new array and gives every core a new Guid and its Id
			// before the loop below reads them.
			OpenExternProcess("Jaltetro.Exe.exe");


			for (int i = 0; i < AppProcesses.Length; i++)
			{
				// Ten fields in this order: width, height, ApplicationId, host handle, sleepTime,
				// Guid, ApplicationName, LocationName, Version, AdsType.
				var content = $"{jaltetroCores[i].Width} {jaltetroCores[i].Height} " +
				              $"{jaltetroCores[i].ApplicationId} {interop.Handle} {sleepTime} " +
				              $"{jaltetroCores[i].Guid} {ApplicationName} {jaltetroCores[i].LocationName} {Version} " +
				              $"{jaltetroCores[i].AdsType}";

				Win32API.COPYDATASTRUCT cds;
				cds.dwData = IntPtr.Zero;
				// Counts the UTF-8 bytes plus one for a terminating zero; a 40-character ASCII
				// string gives 41.
				cds.cbData = System.Text.Encoding.UTF8.GetBytes(content).Length + 1;
				cds.lpData = content;

				//See http://www.codeproject.com/KB/cs/AddingExistingExeAsChildOfNet.aspx for more information
				int count = 0;
				bool isChild = false;
				// count++ < 10 admits counts 0 through 9, so SetParent is tried at most ten times,
				// 100 ms apart, and the loop stops once it returns a nonzero previous parent.
				while (!isChild && count++ < 10)
				{
					isChild = Win32API.SetParent(AppProcesses[i].MainWindowHandle, interop.Handle) != 0;
					System.Threading.Thread.Sleep(100);
				}

				// Replaces the child's window style with this fixed value once it has been
				// reparented.
				Win32API.SetWindowLong(new HandleRef(this, AppProcesses[i].MainWindowHandle),
					-16, 268435456);

				// The stored Left and Top are applied, so positions set earlier through
				// MoveJaltetro survive a relaunch.
				Win32API.MoveWindow(AppProcesses[i].MainWindowHandle, jaltetroCores[i].Left, jaltetroCores[i].Top,
					jaltetroCores[i].Width, jaltetroCores[i].Height, true);

				// SendMessage blocks until the child's window procedure returns, so children
				// receive their settings one at a time in array order.
				Win32API.SendMessage(
					AppProcesses[i].MainWindowHandle,
					74,
					0,
					ref cds);
			}
		}

		/// <summary>
		/// Kills the core's previous process, starts a new one in the same slot, embeds it and
		/// resends the settings; the Guid is kept, so the new child's reply still matches this
		/// core.
		/// </summary>
		private void Update(JaltetroCore core)
		{
			//Old process kill
			var lastProcess = core.Process;
			if (lastProcess != null && lastProcess.MainWindowHandle != IntPtr.Zero)
			{
				try
				{
					lastProcess.Kill();
				}
				catch
				{
				}
			}

			// clears the working set
			GC.Collect();
			GC.WaitForPendingFinalizers();

			var interop = new WindowInteropHelper(this.mainWindow);
			// This overload swallows start exceptions, so the slot comparison below is how a
			// failed start shows up here.
			OpenExternProcess("Jaltetro.Exe.exe", core);
			// A failed start leaves the killed child in the slot, and its window is gone.
			if (AppProcesses[core.Id] == lastProcess)
				return;

			// Id is the core's position in jaltetroCores, assigned at the first launch, so it also
			// indexes AppProcesses.
			int index = core.Id;

			var content = $"{jaltetroCores[index].Width} {jaltetroCores[index].Height} " +
			              $"{jaltetroCores[index].ApplicationId} {interop.Handle} {sleepTime} " +
			              $"{jaltetroCores[index].Guid} {ApplicationName} {jaltetroCores[index].LocationName} {Version} " +
			              $"{jaltetroCores[index].AdsType}";

			Win32API.COPYDATASTRUCT cds;
			cds.dwData = IntPtr.Zero;
			cds.cbData = System.Text.Encoding.UTF8.GetBytes(content).Length + 1;
			cds.lpData = content;

			//See http://www.codeproject.com/KB/cs/AddingExistingExeAsChildOfNet.aspx for more information
			int count = 0;
			bool isChild = false;
			while (!isChild && count++ < 10)
			{
				isChild = Win32API.SetParent(AppProcesses[index].MainWindowHandle, interop.Handle) != 0;
				System.Threading.Thread.Sleep(100);
			}

			Win32API.SetWindowLong(new HandleRef(this, AppProcesses[index].MainWindowHandle),
				-16, 268435456);

			Win32API.MoveWindow(AppProcesses[index].MainWindowHandle, jaltetroCores[index].Left, jaltetroCores[index].Top,
				jaltetroCores[index].Width, jaltetroCores[index].Height, true);


			// Sent from a thread-pool thread because, when reached from MainWindowProc, the UI
			// thread is still handling this child's own message; cds is captured by the lambda.
			Task.Run(() =>
			{
				Win32API.SendMessage(
					AppProcesses[index].MainWindowHandle,
					74,
					0,
					ref cds);
			});
		}

		/// <summary>
		/// Kills all children but keeps the arrays, cores and hook, so Update() can relaunch them
		/// afterwards.
		/// </summary>
		public void Close()
		{
			if (AppProcesses != null)
			{
				foreach (Process p in AppProcesses)
				{
					if (p != null && p.MainWindowHandle != IntPtr.Zero)
					{
						try
						{
							p.Kill();
						}
						catch
						{
						}
					}
				}
			}

			// clears the working set
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		/// <summary>
		/// Kills one child and ignores an index past the array's end; the dead Process stays in its
		/// slot.
		/// </summary>
		public void Close(int index)
		{

			if (AppProcesses != null && AppProcesses.Length > index)
			{
				Process p = AppProcesses[index];

				if (p != null && p.MainWindowHandle != IntPtr.Zero)
				{
					try
					{
						p.Kill();
					}
					catch
					{
					}
				}
			}

			// clears the working set
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}


		/// <summary>
		/// Starts children strictly one after another, each waiting for input idle and then up to
		/// ten seconds for a main window. Total start time therefore grows with the number of
		/// cores. On an exception, the partly filled array stays assigned and the exception reaches
		/// the caller.
		/// </summary>
		private void OpenExternProcess(string _appFilename)
		{
			try
			{
				ProcessStartInfo pinfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _appFilename))
				{
					UseShellExecute = false,
					WindowStyle = ProcessWindowStyle.Minimized,
					CreateNoWindow = true
				};

				AppProcesses = new Process[this.jaltetroCores.Length];


				for (int i = 0; i < jaltetroCores.Length; i++)
				{
					AppProcesses[i] = Process.Start(pinfo);
					// Give the process time to open before embedding.
					AppProcesses[i].WaitForInputIdle();
					// Wait for the window to be created, but not for a child that has exited or still
					// has none after ten seconds
					var waiting = Stopwatch.StartNew();
					while (AppProcesses[i].MainWindowHandle == IntPtr.Zero && !AppProcesses[i].HasExited &&
					       waiting.ElapsedMilliseconds < 10000)
					{
						System.Threading.Thread.Sleep(5);
					}

					// Id = i ties the core to its slot, and the single-core methods index
					// AppProcesses by it.
					jaltetroCores[i].Process = AppProcesses[i];
					jaltetroCores[i].Guid = Guid.NewGuid().ToString();
					jaltetroCores[i].Id = i;
				}
			}
			catch (Exception)
			{
				// The caller is told that a child could not be started.
				throw;
			}
		}

		/// <summary>
		/// Requires a prior full launch that sized AppProcesses and set core.Id, and swallows any
		/// start exception.
		/// </summary>
		private void OpenExternProcess(string _appFilename, JaltetroCore core)
		{
			try
			{
				ProcessStartInfo pinfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _appFilename))
				{
					UseShellExecute = false,
					WindowStyle = ProcessWindowStyle.Minimized,
					CreateNoWindow = true
				};


				AppProcesses[core.Id] = Process.Start(pinfo);
				// Give the process time to open before embedding.
				AppProcesses[core.Id].WaitForInputIdle();
				// Wait for the window to be created, but not for a child that has exited or still has
				// none after ten seconds
				var waiting = Stopwatch.StartNew();
				while (AppProcesses[core.Id].MainWindowHandle == IntPtr.Zero && !AppProcesses[core.Id].HasExited &&
				       waiting.ElapsedMilliseconds < 10000)
				{
					System.Threading.Thread.Sleep(5);
				}


				jaltetroCores[core.Id].Process = AppProcesses[core.Id];
			}
			catch (Exception)
			{
			}
		}
	}
}
