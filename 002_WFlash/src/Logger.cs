/*
 * Keeps a rolling history of caller locations and writes exception reports and plain messages to a
 * text log file, using the Windows event log when the file cannot be used. Initialize must run
 * first. It records the main module's path, version and timestamp, chooses the log path and
 * creates a named mutex derived from that path, so every process writing the same file takes
 * turns. Mark fills a 20-slot ring buffer under syncRoot, and CreateReport copies it out
 * oldest-first into each report. Write appends text while holding the mutex, moving the file to a
 * backup name once its tracked length passes the limit.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Reflection;

namespace WFlash
{
	public class Logger
	{
		/// <summary>
		/// The limit is measured in characters because currentReportLength counts string
		/// characters, not bytes.
		/// </summary>
		const int MaximumFileSize = 0x19000; // 100k

		/// <summary>
		/// Ring buffer of the last 20 Mark entries. nextMarkItem is the slot the next mark
		/// overwrites, so once the buffer has wrapped it is also the oldest entry.
		/// </summary>
		static string[] markHistory = new string[20];
		static int nextMarkItem = 0;
		/// <summary>
		/// Guards markHistory and nextMarkItem across threads; CreateReport takes the same lock
		/// while it copies them.
		/// </summary>
		static object syncRoot = new object();

		static string reportFilename;
		static string moduleFilename = "";
		static string moduleVersion = "";
		static DateTime moduleDate = DateTime.Now;
		static DateTime applicationStartTime = DateTime.Now;

		/// <summary>
		/// Named mutex shared by every process that logs to the same path. It is null before
		/// Initialize and after a wait timeout, and in both cases Write sends text to the event log
		/// instead.
		/// </summary>
		static Mutex reportFileMutex = null;

		/// <summary>
		/// Running character count of the log file. Initialize seeds it from the file's contents
		/// and each Write adds to it; it is never re-read from disk, so text appended by other
		/// processes is not counted.
		/// </summary>
		static long currentReportLength = 0;
		/// <summary>
		/// Lets WriteMessage add a separator only when a run of messages starts at startup or after
		/// a report. Reports reset it because each report begins with its own separator.
		/// </summary>
		static bool lastIsMessage = false;

		public static void Mark()
		{
			lock (syncRoot)
			{
				// Frame 1 is the method that called Mark, so the entry names the caller rather
				// than Mark itself. Passing true requests file and line information, and the line
				// number comes back as 0 when symbols are unavailable.
				StackFrame stackFrame = new StackFrame(1, true);
				MethodBase method = stackFrame.GetMethod();
				string mark =
					string.Format(
						"[{2}] {0}: {1} at line {3}",
						method.DeclaringType.FullName.ToString(),
						method.ToString(),
						DateTime.Now,
						stackFrame.GetFileLineNumber());
				// Overwrites the oldest slot, then wraps the index to 0 after slot 19. For
				// example, after 21 marks nextMarkItem is 1 and slot 0 holds the newest entry.
				markHistory[nextMarkItem] = mark;
				nextMarkItem++;
				if (nextMarkItem >= markHistory.Length)
					nextMarkItem = 0;
			}
		}

		/// <summary>
		/// Same as Mark(), but the given text is appended after " - ".
		/// </summary>
		public static void Mark(string additionalInformation)
		{
			lock (syncRoot)
			{
				StackFrame stackFrame = new StackFrame(1, true);
				MethodBase method = stackFrame.GetMethod();
				string mark =
					string.Format(
						"[{2}] {0}: {1} at line {3} - {4}",
						method.DeclaringType.FullName.ToString(),
						method.ToString(),
						DateTime.Now,
						stackFrame.GetFileLineNumber(),
						additionalInformation);
				markHistory[nextMarkItem] = mark;
				nextMarkItem++;
				if (nextMarkItem >= markHistory.Length)
					nextMarkItem = 0;
			}
		}

		/// <summary>
		/// Replaces every character that is not a letter or digit with an underscore and appends
		/// ".mutex", so each process derives the same name from the same path. For example,
		/// "C:\Log.txt" becomes "C__Log_txt.mutex".
		/// </summary>
		static string MutexNameFromFilename(string filename)
		{
			StringBuilder name = new StringBuilder(filename.Length);
			foreach (char c in filename)
			{
				if (char.IsLetterOrDigit(c))
					name.Append(c);
				else
					name.Append("_");
			}
			name.Append(".mutex");
			return name.ToString();
		}

		// filename is normally considered Path.Combine(Application.StartupPath, Path.GetFileNameWithoutExtension(Application.ExecutablePath) + " Log.txt");
		public static void Initialize(string filename)
		{
			// These module details are captured once and repeated in every later report.
			ProcessModule module = Process.GetCurrentProcess().MainModule;
			moduleFilename = module.FileName;
			moduleVersion = module.FileVersionInfo.FileVersion;
			moduleDate = File.GetLastWriteTime(moduleFilename);
			applicationStartTime = DateTime.Now;

			reportFilename = filename;
			// A null or empty filename falls back to a fixed file name in the user's desktop
			// folder.
			if (reportFilename == null || reportFilename.Length == 0)
				reportFilename = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FinePointe Review Log.txt");
			// The mutex is created unowned and then waited on. If the wait times out after 10
			// seconds, the field is left null and the exception reaches the caller of Initialize.
			reportFileMutex = new Mutex(false, MutexNameFromFilename(reportFilename));
			if (!reportFileMutex.WaitOne(TimeSpan.FromSeconds(10), false))
			{
				reportFileMutex = null;
				throw new Exception("Unable to initialize the exception handling.");
			}
			try
			{
				// Reads the whole file only to count its characters. An oversized file is written
				// to the backup name, replacing any earlier backup, and then deleted so logging
				// starts fresh.
				if (File.Exists(reportFilename))
				{
					string contents = File.ReadAllText(reportFilename);
					currentReportLength = contents.Length;
					if (currentReportLength > MaximumFileSize)
					{
						File.WriteAllText(ReportBackupFilename, contents);
						File.Delete(reportFilename);
						currentReportLength = 0;
					}
				}
			}
			finally
			{
				// Released in finally, so a failed read or rotation cannot leave the mutex held by
				// this thread.
				reportFileMutex.ReleaseMutex();
			}
			// Because lastIsMessage starts false, this first line is preceded by a separator.
			WriteMessage(string.Format("Log file initialized at {0}.", DateTime.Now.ToString()));
		}

		public static void ApplicationExit()
		{
			WriteMessage(string.Format("Application Exited at {0}.", DateTime.Now.ToString()));
		}

		public static string ReportFilename
		{
			get { return reportFilename; }
		}

		/// <summary>
		/// Builds the backup path in the same directory by inserting " Backup" before the
		/// extension, e.g. "App Log.txt" becomes "App Log Backup.txt".
		/// </summary>
		public static string ReportBackupFilename
		{
			get
			{
				string barename = Path.GetFileNameWithoutExtension(reportFilename);
				return
					Path.Combine(
						Path.GetDirectoryName(reportFilename),
						barename + " Backup" + Path.GetExtension(reportFilename));
			}
		}

		/// <summary>
		/// username replaces the OS account name in the report's user line.
		/// </summary>
		public static void WriteReport(Exception exception, string username)
		{
			lastIsMessage = false;
			Write(CreateReport(exception.ToString(), username));
		}

		public static void WriteReport(Exception exception)
		{
			lastIsMessage = false;
			Write(CreateReport(exception.ToString(), null));
		}

		public static void WriteReport(string exception)
		{
			lastIsMessage = false;
			Write(CreateReport(exception, null));
		}

		public static void WriteMessage(string message)
		{
			// The separator goes on its own line, ahead of the first message in a run.
			if (!lastIsMessage)
				Write(MajorSeparator + "\r\n");
			lastIsMessage = true;
			Write(message + "\r\n");
		}

		/// <summary>
		/// Text goes to the event log when Initialize has not set up the file or mutex. A mutex
		/// wait timeout nulls the mutex, so this write and every later one go to the event log.
		/// Every exception is swallowed, so logging failures never propagate.
		/// </summary>
		static void Write(string text)
		{
			try
			{
				if (reportFilename == null || reportFileMutex == null)
				{
					EventLog.WriteEntry(Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName) + " Startup", text);
					return;
				}
				if (!reportFileMutex.WaitOne(TimeSpan.FromSeconds(10), false))
				{
					reportFileMutex = null;
					EventLog.WriteEntry(Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName) + " Startup", "(MUTEX Timeout):\r\n" + text);
					return;
				}
				try
				{
					// The length is checked before this text is counted, so the file can exceed
					// the limit by up to one write before it rotates; the text then lands in the
					// fresh file.
					if (currentReportLength > MaximumFileSize)
					{
						File.WriteAllText(ReportBackupFilename, File.ReadAllText(reportFilename));
						File.Delete(reportFilename);
						currentReportLength = 0;
					}
					currentReportLength += text.Length;
					File.AppendAllText(reportFilename, text);
				}
				finally
				{
					reportFileMutex.ReleaseMutex();
				}
			}
			catch
			{
				// We don't want to have any exception stop us from getting the real exception written.
			}
		}

		/// <summary>
		/// 80 characters: forty '&lt;' followed by forty '&gt;'.
		/// </summary>
		static string MajorSeparator { get { return new string('<', 40) + new string('>', 40); } }

		/// <summary>
		/// Builds the full report text without writing it. The lock is held for the whole build, so
		/// Mark calls from other threads wait until the report is finished.
		/// </summary>
		public static string CreateReport(string exception, string currentOsUser)
		{
			string[] safeHistory = new string[markHistory.Length];
			lock (syncRoot)
			{
				// Unrolls the ring oldest-first. With nextMarkItem = 3, slots 3..19 go to
				// positions 0..16 and slots 0..2 go to 17..19; unused null slots are skipped when
				// printing.
				Array.Copy(markHistory, nextMarkItem, safeHistory, 0, markHistory.Length - nextMarkItem);
				Array.Copy(markHistory, 0, safeHistory, markHistory.Length - nextMarkItem, nextMarkItem);

				DateTime currentTime = DateTime.Now;
				StringBuilder reportBuilder = new StringBuilder(1000);
				reportBuilder.AppendLine(MajorSeparator);
				reportBuilder.AppendFormat("Exception occurred at {0}.\r\n", currentTime);
				reportBuilder.AppendLine();
				reportBuilder.AppendLine("Application");
				reportBuilder.AppendLine("------------------------------------------");
				reportBuilder.AppendFormat("Name - {0}\r\n", moduleFilename);
				reportBuilder.AppendFormat("Version - {0}\r\n", moduleVersion);
				reportBuilder.AppendFormat("Created - {0}\r\n", moduleDate);
				reportBuilder.AppendFormat("Start Time - {0}\r\n", applicationStartTime);
				reportBuilder.AppendFormat("Running Time - {0}\r\n", currentTime - applicationStartTime);
				reportBuilder.AppendLine();
				reportBuilder.AppendLine("Loaded Assemblies");
				reportBuilder.AppendLine("------------------------------------------");
				reportBuilder.AppendFormat("{0}\tVersion\tDate\r\n", "Name".PadRight(30));
				foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
					reportBuilder.AppendFormat("{0}\t{1}\t{2}\r\n", assembly.GetName().Name.PadRight(30), assembly.GetName().Version,
						assembly.IsDynamic || assembly.Location.Length == 0 ? null : (object)File.GetLastWriteTime(assembly.Location));
				reportBuilder.AppendLine();
				reportBuilder.AppendLine("Memory Usage");
				reportBuilder.AppendLine("------------------------------------------");
				Process process = Process.GetCurrentProcess();
				// Byte counts divided by 1048576 give megabytes, shown with one decimal place.
				reportBuilder.AppendFormat("Private Memory:      {0:##0.0} Megabytes\r\n", process.PrivateMemorySize64 / 1048576.0);
				reportBuilder.AppendFormat("Working Memory:      {0:##0.0} Megabytes\r\n", process.WorkingSet64 / 1048576.0);
				reportBuilder.AppendFormat("Peak Working Memory: {0:##0.0} Megabytes\r\n", process.PeakWorkingSet64 / 1048576.0);
				reportBuilder.AppendLine();
				// A null user falls back to the account the process runs under.
				if (currentOsUser == null)
					currentOsUser = Environment.UserName;
				reportBuilder.AppendFormat("OS User - {0}\r\n", currentOsUser);
				reportBuilder.AppendLine();
				reportBuilder.AppendLine("User Interface History");
				reportBuilder.AppendLine("------------------------------------------");
				for (int index = 0; index < safeHistory.Length; index++)
				{
					if (safeHistory[index] != null)
						reportBuilder.AppendLine(safeHistory[index]);
				}
				reportBuilder.AppendLine();
				reportBuilder.AppendLine("Exception Contents");
				reportBuilder.AppendLine("------------------------------------------");
				reportBuilder.AppendLine(exception);
				reportBuilder.AppendLine();
				reportBuilder.AppendLine();
				return reportBuilder.ToString();
			}
		}
	}
}
