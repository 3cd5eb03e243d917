/*
 * Application entry point. It exits quietly if another process with the same name is already
 * running. Otherwise it initializes the logger with a log file next to the executable and runs the
 * main form, routing unhandled UI-thread exceptions to a logged report and a message box. The
 * finally block logs the exit whether Run returns or throws.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace WFlash
{
	static class Program
	{
		static FlashForm mainForm;

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Process currentProcess = Process.GetCurrentProcess();
			foreach (Process process in Process.GetProcessesByName(currentProcess.ProcessName))
			{
				// The current process also appears in the list, so only another match ends
				// startup, and it does so before any logging is set up.
				if (process.Id == currentProcess.Id)
					continue;
				return;
			}

			Logger.Initialize(System.IO.Path.Combine(
				Application.StartupPath,
				System.IO.Path.GetFileNameWithoutExtension(Application.ExecutablePath) + " Log.txt"));
			try
			{
				Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				mainForm = new FlashForm();
				Application.Run(mainForm);
			}
			finally
			{
				Logger.ApplicationExit();
			}
		}

		static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
		{
			Logger.WriteReport(e.Exception);
			MessageBox.Show(
				string.Format("An exception occurred: {0}\nDetails are logged to {1}.", e.Exception.Message, Logger.ReportFilename),
				mainForm.Text + " Error");
		}
	}
}
