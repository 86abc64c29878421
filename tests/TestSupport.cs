using System;
using System.Threading;
using System.Windows.Forms;
using GroupLab.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// What every test shares: one in-process dictionary server on a free loopback port, and one
	/// UI thread with a message loop (its hidden form is the dictionaries' SynchronizingObject, as
	/// the program's window is), on which the tests make and drive the program's classes.
	/// </summary>
	public static class TestSupport
	{
		private static SdServer.Server server;
		private static Form ui;

		static TestSupport()
		{
			server = new SdServer.Server(0);
			server.Start();
			ManualResetEvent ready = new ManualResetEvent(false);
			Form form = null;
			Exception failure = null;
			// The thread fills locals: a static field written from another thread while this
			// static constructor runs would wait for it to end. A thread that cannot make its
			// window (no display) ends at once, and so does every test.
			Thread thread = new Thread(delegate()
			{
				try
				{
					form = new Form();
					form.ShowInTaskbar = false;
					IntPtr handle = form.Handle;
				}
				catch (Exception e)
				{
					failure = e;
				}
				ready.Set();
				if (failure == null)
					Application.Run();
			});
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			ready.WaitOne();
			if (failure != null)
				throw new InvalidOperationException("The tests' UI thread could not start: " + failure.Message, failure);
			ui = form;
		}

		public static string Url
		{
			get { return "tcp://127.0.0.1:" + server.Port; }
		}

		public static int Port
		{
			get { return server.Port; }
		}

		/// <summary>
		/// The hidden form of the UI thread, for SynchronizingObject.
		/// </summary>
		public static Form Ui
		{
			get { return ui; }
		}

		/// <summary>
		/// Runs f on the UI thread and returns its result.
		/// </summary>
		public static T OnUi<T>(Func<T> f)
		{
			return (T)ui.Invoke(f);
		}

		public static void OnUi(Action a)
		{
			ui.Invoke(a);
		}

		/// <summary>
		/// A user's dictionary, opened on the server, its events raised on the UI thread.
		/// </summary>
		public static SharedDictionary Connect()
		{
			SharedDictionary sd = new SharedDictionary();
			ManualResetEvent opened = new ManualResetEvent(false);
			sd.SynchronizingObject = ui;
			sd.Url = Url;
			sd.Opened += delegate { opened.Set(); };
			sd.Open();
			Assert.True(opened.WaitOne(5000), "the dictionary did not open");
			return sd;
		}

		/// <summary>
		/// Waits until the condition, checked on the UI thread, holds; fails after the timeout.
		/// </summary>
		public static void WaitFor(Func<bool> condition, string what, int timeout = 5000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeout);
			while (!OnUi(condition))
			{
				Assert.True(DateTime.Now < end, "timed out waiting until " + what);
				Thread.Sleep(20);
			}
		}
	}
}
