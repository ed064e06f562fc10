/*
 * Reads an optional startup delay in seconds from settings.xml beside the executable, waits that
 * long on a low-priority thread, then launches GLightRunner.exe from the same folder unless a
 * window titled "G-Light Runner" already exists. Main finishes parsing before starting the thread,
 * which reads the shared TimeOut.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Threading;
using System.Xml;

namespace GLightStarter
{
	class Program
	{
		[DllImport("coredll.dll", EntryPoint = "FindWindow", SetLastError = true)]
		private static extern IntPtr FindWindow(IntPtr wClass, string title);
		/// <summary>
		/// Seconds until Main multiplies it by 1000, e.g. a StartupDelay of 5 becomes 5000 ms.
		/// </summary>
		private static int TimeOut = 1;

		private static string StartupPath
		{
			get { return Path.GetDirectoryName(Assembly.GetCallingAssembly().Location); }
		}

		static void Main(string[] args)
		{
			if (File.Exists(StartupPath + "\\settings.xml"))
			{
				XmlTextReader reader = new XmlTextReader(StartupPath + "\\settings.xml");
				reader.XmlResolver = null;
				while (reader.Read())
				{
					switch (reader.Name)
					{
						case "StartupDelay":
							TimeOut = Convert.ToInt32(reader.ReadString());
							break;
					}
				}
				reader.Close();
			}

			TimeOut = TimeOut * 1000;
			Thread mainthread = new Thread(run);
			// A foreground thread keeps the process alive after Main returns.
			mainthread.IsBackground = false;
			mainthread.Priority = ThreadPriority.Lowest;
			mainthread.Start();
		}
		
		private static void run()
		{
			Thread.Sleep(0);
			Thread.Sleep(TimeOut);
			// A zero class pointer makes the search match on the title alone.
			IntPtr window = FindWindow(IntPtr.Zero, "G-Light Runner");

			if (window == IntPtr.Zero)
			{
				ProcessStartInfo procStarter = new ProcessStartInfo();
				procStarter.WorkingDirectory = StartupPath;
				procStarter.FileName = Path.Combine(StartupPath, "GLightRunner.exe");
				procStarter.UseShellExecute = true;
				Process.Start(procStarter);
			}
		}
	}
}
