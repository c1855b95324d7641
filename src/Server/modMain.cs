/*
 * Archives and prunes aged log files in one directory, driven entirely by command-line switches.
 * Main parses the switches into local settings, normalises them, echoes them, and checks for
 * 7z.exe and 7z.dll in the system directory. It then classifies each file by age. FileAgeIn
 * measures age in whole months or days. ArchiveName picks the target zip for each file, and
 * StartProcess runs 7z.exe and waits for it. A log file is deleted only after 7z.exe exits with
 * code 0.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Runtime.InteropServices;

namespace CircularLogArchiver
{
	static class modMain
	{
		
		[DllImport("kernel32", SetLastError = true)]
		private static extern void Sleep(int dwMilliseconds);
		
		[STAThread()]
		public static void Main()
		{
			// Defaults give an archive window of every age from 0 upward, so with no switches
			// every matching log is archived and nothing reaches the delete branch.
			bool blnGO = default;
			int intArchiveOlderThan = 0;
			int intDeleteOlderThan = int.MaxValue;
			int intDontArchiveOlderThan = int.MaxValue;
			string[] strArgs = Environment.GetCommandLineArgs();
			string strLogExtention = "*.log";
			string strLogInterval = "M";
			string strLogPath = Environment.CurrentDirectory;

			try
			{
				// Get command line arguments
				foreach (string strArg in strArgs)
				{
					// The array includes the executable path as its first element; it matches no
					// switch. Switches are matched case-insensitively, values keep their case, and
					// a repeated switch overwrites the earlier value.
					if (strArg.ToUpper() == "GO")
					{
						blnGO = true;
					}
					else if (strArg.ToUpper().StartsWith("/LP:"))
					{
						strLogPath = strArg.Substring(4);
					}
					else if (strArg.ToUpper().StartsWith("/LE:"))
					{
						strLogExtention = strArg.Substring(4);
					}
					else if (strArg.ToUpper().StartsWith("/AI:"))
					{
						strLogInterval = strArg.Substring(4);
					}
					else if (strArg.ToUpper().StartsWith("/AOT:"))
					{
						try
						{
							// A non-numeric value falls back to the default, so "/AOT:x" behaves
							// as if the switch were absent.
							intArchiveOlderThan = Conversions.ToInteger(strArg.Substring(5));
						}
						catch (Exception ex)
						{
							intArchiveOlderThan = 0;
						}
					}
					else if (strArg.ToUpper().StartsWith("/DAOT:"))
					{
						try
						{
							intDontArchiveOlderThan = Conversions.ToInteger(strArg.Substring(6));
						}
						catch (Exception ex)
						{
							intDontArchiveOlderThan = int.MaxValue;
						}
					}
					else if (strArg.ToUpper().StartsWith("/DOT:"))
					{
						try
						{
							intDeleteOlderThan = Conversions.ToInteger(strArg.Substring(5));
						}
						catch (Exception ex)
						{
							intDeleteOlderThan = int.MaxValue;
						}
					}
				}
				// Set defaults for compulsory arguments
				// Log Path
				if (strLogPath == ".")
				{
					strLogPath = Environment.CurrentDirectory;
				}
				// Log Extention
				if (string.IsNullOrEmpty(strLogExtention))
				{
					strLogExtention = "*.log";
				}
				// Log Interval
				switch (strLogInterval.ToUpper())
				{
					case "MONTHS":
						{
							strLogInterval = "Months";
							break;
						}
					case "M":
						{
							strLogInterval = "Months";
							break;
						}
					case "DAYS":
						{
							strLogInterval = "Days";
							break;
						}
					case "D":
						{
							strLogInterval = "Days";
							break;
						}
					default:
						{
							strLogInterval = "Months";
							break;
						}
				}
			}
			catch (Exception ex)
			{
			}
			
			Console.WriteLine("");
			Console.WriteLine("CircularLogArchiver v1.03 by Jamie Fowler {22E1AA44-6A30-4e11-9F6E-45CD0A627B5C}");
			Console.WriteLine("");
			Console.WriteLine("GO=" + Conversions.ToString(blnGO));
			Console.WriteLine("Log Path=" + strLogPath);
			Console.WriteLine("Log Extention=" + strLogExtention);
			Console.WriteLine("Archive Interval=" + strLogInterval);
			Console.WriteLine("Archive Older Than=" + Conversions.ToString(intArchiveOlderThan));
			Console.WriteLine("Don't Archive Older Than=" + Conversions.ToString(intDontArchiveOlderThan));
			Console.WriteLine("Delete Older Than=" + Conversions.ToString(intDeleteOlderThan));
			Console.WriteLine("");

            // Both files must be present before any file is touched; otherwise only usage is
            // printed.
            if (System.IO.File.Exists(System.IO.Path.Combine(Environment.SystemDirectory, "7z.exe")) & System.IO.File.Exists(System.IO.Path.Combine(Environment.SystemDirectory, "7z.dll")))
            {
                if (System.IO.Directory.Exists(strLogPath))
                {
                    if (blnGO)
                    {
                        string[] strFiles = System.IO.Directory.GetFiles(strLogPath);
                        foreach (string strFile in strFiles)
                        {
                            string[] strFileArray = strFile.Split(System.IO.Path.DirectorySeparatorChar);
                            // The last path segment is the bare file name. It is used for console
                            // output and for the "CLA" prefix test.
                            string strTempFile = strFileArray[strFileArray.GetUpperBound(0)];
                            // Figure out what to do with this file
                            if (FileAgeIn(strFile, strLogInterval) >= intArchiveOlderThan & FileAgeIn(strFile, strLogInterval) < intDontArchiveOlderThan)
                            {
                                // Dropping the first character turns "*.log" into ".log", so this
                                // is a suffix match. Files in the window without that suffix are
                                // skipped silently.
                                if (strFile.EndsWith(strLogExtention.Substring(1)))
                                {
                                    // Archive file
                                    Console.WriteLine("Archiving\t" + strTempFile);
                                    // The archive is written into the log directory itself, using
                                    // "u" to add the file to an existing monthly or daily zip or
                                    // create it. Because the name starts with "CLA" and ends in
                                    // ".zip", the delete rule below can later remove it.
                                    int intProc = StartProcess("7z.exe", "u \"" + System.IO.Path.Combine(strLogPath, ArchiveName(strFile, strLogInterval)) + "\" \"" + strFile + "\"", Environment.SystemDirectory, true, true);
                                    try
                                    {
                                        // StartProcess returns the exit code, or -1 if the launch
                                        // threw. Only exit code 0 lets the source log be deleted.
                                        if (intProc == 0)
                                        {
                                            Console.WriteLine("Deleting\t" + strTempFile);
                                            System.IO.File.Delete(strFile);
                                        }
                                        else
                                        {
                                            Console.WriteLine("Unable to archive \t" + strTempFile);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine("Unable to delete \t" + strTempFile);
                                    }
                                }
                            }
                            else if (FileAgeIn(strFile, strLogInterval) >= intDeleteOlderThan)
                            {
                                // Old archives produced by this program are pruned alongside old
                                // logs. Other files fall through without a message.
                                if (strFile.EndsWith(strLogExtention.Substring(1)) | (strTempFile.StartsWith("CLA") & strFile.EndsWith(".zip")))
                                {
                                    // Delete file
                                    try
                                    {
                                        Console.WriteLine("Deleting\t" + strTempFile);
                                        System.IO.File.Delete(strFile);
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine("Unable to delete \t" + strTempFile);
                                    }
                                }
                            }
                            else
                            {
                                Console.WriteLine("Ignoring\t" + strTempFile);
                            }
                        }
                    }
                    else
                    {
                        ShowUsage();
                        Console.WriteLine("GO must be specified");
                    }
                }
                else
                {
                    ShowUsage();
                    Console.WriteLine("Log Path does not exist");
                }
            }
            else
            {
                ShowUsage();
                Console.WriteLine("7z.exe and 7z.dll must be in %System32%");
            }
            
            
		}
		
		/// <summary>
		/// Returns 0 when the timestamp cannot be read, and for an unrecognised interval. DateDiff
		/// counts calendar boundaries crossed, not elapsed length: a file written on the last day
		/// of one month is 1 month old on the first day of the next.
		/// </summary>
		private static int FileAgeIn(string strFile, string strInterval)
		{
			int intRet = default;	
			try
			{
				switch (strInterval.ToUpper())
				{
					case "MONTHS":
						{
							intRet = (int)(DateAndTime.DateDiff(DateInterval.Month, System.IO.File.GetLastWriteTime(strFile), DateTime.Now, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1));
							break;
						}
					case "DAYS":
						{
							intRet = (int)(DateAndTime.DateDiff(DateInterval.Day, System.IO.File.GetLastWriteTime(strFile), DateTime.Now, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1));
							break;
						}
				}
			}
			catch (Exception ex)
			{
				intRet = 0;
			}
			return intRet;
		}

		/// <summary>
		/// With blnWaitForExit it polls once a second and returns the exit code. Without it, it
		/// returns the process id at once. Any exception during setup or start yields -1.
		/// </summary>
		public static int StartProcess(string strFileName, string strArguments, string strWorkingDirectory, bool blnHidden, bool blnWaitForExit)
		{
			using System.Diagnostics.Process p = new System.Diagnostics.Process();
			int intRet = default;
			try
			{
				p.StartInfo.FileName = strFileName;
				p.StartInfo.Arguments = strArguments;
				// An empty working directory falls back to the current directory.
				if (!string.IsNullOrEmpty(strWorkingDirectory))
				{
					p.StartInfo.WorkingDirectory = strWorkingDirectory;
				}
				else
				{
					p.StartInfo.WorkingDirectory = Environment.CurrentDirectory;
				}
				if (blnHidden)
				{
					p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
				}
				p.Start();
				if (blnWaitForExit)
				{
					while (!(p.HasExited))
					{
						Sleep(1000);
					}
					intRet = p.ExitCode;
				}
				else
				{
					intRet = p.Id;
				}

			}
			catch (Exception ex)
			{
				intRet = -1;
			}
			return intRet;
		}
		
		/// <summary>
		/// Names are "CLA (yyyy-MM).zip" for months and "CLA (yyyy-MM-dd).zip" for days, using the
		/// file's last write time. Every file from the same period therefore lands in one archive.
		/// </summary>
		private static string ArchiveName(string strFile, string strInterval)
		{
			string strRet = default;
			try
			{
				DateTime tmpDate = System.IO.File.GetLastWriteTime(strFile);
				strRet = "CLA (";
				switch (strInterval.ToUpper())
				{
					case "MONTHS":
						{
							strRet = strRet + Conversions.ToString(tmpDate.Year);
							// A one-digit month gets a leading zero, so month 3 becomes "-03" and
							// names sort in order.
							if (tmpDate.Month.ToString().Length == 1)
							{
								strRet = strRet + "-0" + Conversions.ToString(tmpDate.Month) + ").zip";
							}
							else
							{
								strRet = strRet + "-" + Conversions.ToString(tmpDate.Month) + ").zip";
							}
							break;
						}
					case "DAYS":
						{
							strRet = strRet + Conversions.ToString(tmpDate.Year);
							if (tmpDate.Month.ToString().Length == 1)
							{
								strRet = strRet + "-0" + Conversions.ToString(tmpDate.Month);
							}
							else
							{
								strRet = strRet + "-" + Conversions.ToString(tmpDate.Month);
							}
							if (tmpDate.Day.ToString().Length == 1)
							{
								strRet = strRet + "-0" + Conversions.ToString(tmpDate.Day) + ").zip";
							}
							else
							{
								strRet = strRet + "-" + Conversions.ToString(tmpDate.Day) + ").zip";
							}
							break;
						}
					default:
						{
							// Reached only for an interval other than "MONTHS" or "DAYS", or when
							// the timestamp cannot be read. All such files share one "CLA.zip".
							strRet = "CLA.zip";
							break;
						}
				}
			}
			catch (Exception ex)
			{
				strRet = "CLA.zip";
			}
			return strRet;
		}

		private static void ShowUsage()
		{
			Console.WriteLine("Usage   : CircularLogArchiver.exe GO [/LP:LogPath] [/LE:LogExtention] [/AI:Interval] [/AOT:ArchiveOlderThan] [/DAOT:DontArchiveOlderThan] [/DOT:DeleteOlderThan]");
			Console.WriteLine("Example : CircularLogArchiver.exe GO /LP:\"C:\\Logs\" /LE:\"*.log\" /AI:\"M\" /AOT:\"1\" /DAOT:\"3\" /DOT:\"3\"");
			Console.WriteLine("Example above will archive all files in \"C:\\Logs\" with *.log extention that are between one and three months old and delete files older than three months");
			Console.WriteLine("");
		}
	}
}
