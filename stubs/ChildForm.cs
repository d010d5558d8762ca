// A stand-in for the outside child program Jaltetro.Exe.exe: it shows the settings line that the host
// sends and, when the sleep seconds have passed, sends its guid back so that the host restarts it.
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Jaltetro.Core
{
	public class ChildForm : Form
	{
		private readonly Label settings = new Label { Dock = DockStyle.Fill };

		public ChildForm()
		{
			Text = "Jaltetro.Exe";
			Controls.Add(settings);
		}

		protected override void WndProc(ref Message m)
		{
			if (m.Msg == 74)
			{
				var data = (Win32API.COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(Win32API.COPYDATASTRUCT));
				settings.Text = data.lpData;

				// width height applicationId hostWindow sleepSeconds guid applicationName locationName version adsType
				string[] fields = data.lpData.Split(' ');
				var host = new IntPtr(long.Parse(fields[3]));
				string guid = fields[5];
				Task.Delay(TimeSpan.FromSeconds(int.Parse(fields[4]))).ContinueWith(t =>
				{
					Win32API.COPYDATASTRUCT reply;
					reply.dwData = IntPtr.Zero;
					reply.cbData = System.Text.Encoding.UTF8.GetBytes(guid).Length + 1;
					reply.lpData = guid;
					Win32API.SendMessage(host, 74, 0, ref reply);
				});
			}

			base.WndProc(ref m);
		}

		[STAThread]
		public static void Main()
		{
			Application.Run(new ChildForm());
		}
	}
}
