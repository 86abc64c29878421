// Stand-in for the unavailable GroupLab.Networking shared-dictionary library, written from its
// callers: the dialog shown when the connection to the server is lost.
using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;

namespace GroupLab.Networking
{
	public class Troubleshooter
	{
		private static readonly ArrayList showing = new ArrayList();

		/// <summary>
		/// Shows, without blocking the caller, that the connection to sd.Url was lost and whether
		/// it will be retried. The message box runs on its own thread; while one is up for a
		/// dictionary, further calls for it show nothing.
		/// </summary>
		public static void Show(SharedDictionary sd, DisconnectedEventArgs e)
		{
			string text = "The connection to " + sd.Url + " was lost.\r\n\r\n" + (e.RetryCount > 0
				? "It will be retried " + (e.RetryCount == 1 ? "once" : e.RetryCount + " times") + ", " + e.RetryTimeout / 1000.0 + " s apart."
				: "It will not be retried.");
			lock (showing)
			{
				if (showing.Contains(sd))
					return;
				showing.Add(sd);
			}
			Thread thread = new Thread(() =>
			{
				try
				{
					MessageBox.Show(text, "Connection lost", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				catch (Exception ex) when (!(ex is ThreadAbortException))
				{
					Console.Error.WriteLine("Troubleshooter: " + text.Replace("\r\n\r\n", " ") + " (" + ex.Message + ")");
				}
				lock (showing)
					showing.Remove(sd);
			});
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
		}
	}
}
