/*
 * Runs HMSBackupService against two local processes that StandIns starts once for the whole class:
 * the SQL server built from stubs/SqlServer, working on a temporary copy of its Databases.xml, and
 * a Python aiosmtpd mail server. Each test gets a fresh parent folder of BackupFolder, into which
 * m_StartService writes Settings.xml pointing at the SQL port before calling OnStart. The
 * service's own timer is stopped, so a test fires m_OnTimedEvent itself. Results are read from the
 * static log in PMS_Tools, the saved databases XML, the processes' captured output, the archives
 * extracted with 7zr and the event log.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Configuration;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using HMSBackup.CommonFunctions;
using Xunit;

// The service keeps its log in static members, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HMSBackup.Tests
{
	/// <summary>
	/// The SQL Server stand-in (on a copy of its Databases.xml) and the mail server, for all tests.
	/// </summary>
	public class StandIns : IDisposable
	{
		/// <summary>
		/// From a base directory such as tests/HMSBackup.Tests/bin/Debug/net48, five levels up is
		/// the folder that holds stubs, where the SQL server's build and Databases.xml are found.
		/// </summary>
		public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
		/// <summary>
		/// A new temporary file for each run, since the SQL process saves its changes to this copy
		/// and the file under stubs stays untouched.
		/// </summary>
		public readonly string Databases = Path.Combine(Path.GetTempPath(), "HMSBackup.Tests." + Guid.NewGuid().ToString("N") + ".xml");
		public readonly int SqlPort;
		public readonly StringBuilder SqlOutput = new StringBuilder();
		public readonly StringBuilder MailOutput = new StringBuilder();
		private readonly Process v_Sql, v_Mail;

		public StandIns()
		{
			File.Copy(Path.Combine(Root, "stubs/SqlServer/Databases.xml"), Databases);
			// Port 0 lets the system pick a free port; the listener is stopped at once so that the
			// SQL process can bind that port itself.
			var v_Free = new TcpListener(System.Net.IPAddress.Loopback, 0);
			v_Free.Start();
			SqlPort = ((System.Net.IPEndPoint)v_Free.LocalEndpoint).Port;
			v_Free.Stop();
			v_Sql = m_Start("mono", string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(Root, "stubs/SqlServer/bin/Debug/net48/SqlServer.exe"), SqlPort, Databases), SqlPort, SqlOutput);
			var v_MailPort = ((SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp")).Network.Port;
			v_Mail = m_Start("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:" + v_MailPort, v_MailPort, MailOutput);
		}

		static Process m_Start(string v_File, string v_Arguments, int v_Port, StringBuilder v_Output)
		{
			var v_Process = new Process { StartInfo = { FileName = v_File, Arguments = v_Arguments, UseShellExecute = false, RedirectStandardOutput = true } };
			// Output lines arrive on another thread, so appends lock the builder, and the tests
			// lock it too before reading.
			v_Process.OutputDataReceived += (s, e) => { lock (v_Output) v_Output.AppendLine(e.Data); };
			v_Process.Start();
			v_Process.BeginOutputReadLine();
			// Polls the port up to 100 times, 100 ms apart (about 10 seconds); the first
			// connection that succeeds shows the process is listening.
			for (int i = 0; i < 100; i++)
			{
				try
				{
					using (new TcpClient("127.0.0.1", v_Port)) return v_Process;
				}
				catch (SocketException)
				{
					Thread.Sleep(100);
				}
			}
			throw new Exception(v_File + " did not listen on port " + v_Port);
		}

		public void Dispose()
		{
			v_Sql.Kill();
			v_Mail.Kill();
			File.Delete(Databases);
		}
	}

	/// <summary>
	/// IClassFixture makes xUnit build one StandIns for all tests here and pass it to each new
	/// instance, while the constructor and Dispose still run once per test.
	/// </summary>
	public class ServiceTests : IClassFixture<StandIns>, IDisposable
	{
		/// <summary>
		/// The service as the host runs it: OnStart and OnStop reached from outside.
		/// </summary>
		class Service : HMSBackupService
		{
			public void m_Start() { OnStart(new string[0]); }
			public void m_Stop() { OnStop(); }
		}

		private readonly StandIns v_StandIns;
		private readonly string v_Backups = ConfigurationManager.AppSettings["BackupFolder"];
		private readonly string v_Dir;

		public ServiceTests(StandIns v_StandIns)
		{
			this.v_StandIns = v_StandIns;
			// The whole parent of BackupFolder is wiped and BackupFolder recreated, so each test
			// starts with no Settings.xml and no backups.
			v_Dir = Path.GetDirectoryName(v_Backups);
			if (Directory.Exists(v_Dir)) Directory.Delete(v_Dir, true);
			Directory.CreateDirectory(v_Backups);
			PMS_Tools.m_ClearLog();
		}

		public void Dispose()
		{
			Directory.Delete(v_Dir, true);
		}

		/// <summary>
		/// Writes Settings.xml with one database on the SQL Server stand-in and starts the service
		/// on it. Its own timer is stopped so that the test alone runs the tick.
		/// </summary>
		Service m_StartService(string v_Name, int v_Interval = 1, string v_IsLogBackup = "true")
		{
			// IsLogBackup is left out when null, which m_Start_WithoutIsLogBackupTakesNoLogBackups
			// relies on; the connection string targets the fixture's SQL port, with the database
			// name as Initial Catalog.
			File.WriteAllText(Path.Combine(v_Dir, "Settings.xml"), new XElement("Settings", new XElement("DataBase",
				new XElement("Name", v_Name),
				new XElement("ConnctionString", string.Format("Data Source=127.0.0.1,{0};Initial Catalog={1};User ID=backup;Password=backup;", v_StandIns.SqlPort, v_Name)),
				new XElement("BackupDaysInterval", v_Interval),
				new XElement("Time", "00:00"),
				v_IsLogBackup == null ? null : new XElement("IsLogBackup", v_IsLogBackup),
				new XElement("TimeOut", 30))).ToString());
			// The timer is read by reflection from the private field v_aTimer; if that field is
			// renamed, GetField returns null and every test that uses this helper throws.
			var v_Service = new Service { SettingsFolder = v_Dir };
			((System.Timers.Timer)typeof(HMSBackupService).GetField("v_aTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(v_Service)).Stop();
			v_Service.m_Start();
			return v_Service;
		}

		[Fact]
		public void m_Install_FindsServiceInstaller()
		{
			// As installutil finds installers: each type marked [RunInstaller(true)].
			var v_Installer = (Installer)Activator.CreateInstance(typeof(HMSBackupService).Assembly.GetTypes()
				.Single(t => t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller)));
			var v_Service = v_Installer.Installers.OfType<ServiceInstaller>().Single();
			Assert.Equal("HMSBackupService", v_Service.ServiceName);
			Assert.Equal(ServiceStartMode.Automatic, v_Service.StartType);
		}

		[Fact]
		public void m_Start_CreatesFoldersAndTakesNewestBackupDate()
		{
			var v_Data = Path.Combine(v_Backups, "HMS", "Data");
			Directory.CreateDirectory(v_Data);
			// There are two backups, and the newer one is written first: the log must still name
			// the later of the two file dates.
			File.WriteAllText(Path.Combine(v_Data, "HMS_20240310.bak.7z"), "");
			File.WriteAllText(Path.Combine(v_Data, "HMS_20240305.bak.7z"), "");

			m_StartService("HMS");

			Assert.True(Directory.Exists(Path.Combine(v_Backups, "HMS", "Log")));
			Assert.Contains("Последний бэкап HMS " + new DateTime(2024, 3, 10).ToShortDateString(), PMS_Tools.m_GetLog());
			Assert.Contains("Настройки успешно прочитаны", PMS_Tools.m_GetLog());
			Assert.False(PMS_Tools.HasError);
		}

		[Fact]
		public void m_Start_WithoutIsLogBackupTakesNoLogBackups()
		{
			m_StartService("HMS", v_IsLogBackup: null);

			Assert.Contains("Настройки успешно прочитаны", PMS_Tools.m_GetLog());
			Assert.False(Directory.Exists(Path.Combine(v_Backups, "HMS", "Log")));
		}

		[Fact]
		public void m_Start_BadRowLogsErrorAndStops()
		{
			// An interval of 0 days is expected to be refused as a bad settings row, which stops
			// the service.
			m_StartService("HMS", 0);

			Assert.True(PMS_Tools.HasError);
			Assert.Contains("Данные не были прочитаны", PMS_Tools.m_GetLog());
			Assert.Contains("Сервис остановлен", PMS_Tools.m_GetLog());
		}

		[Fact]
		public void m_Start_MissingShareLogsError()
		{
			// Without BackupFolder the settings cannot be read, so no last-backup date may be
			// logged.
			Directory.Delete(v_Backups);

			m_StartService("HMS");

			Assert.True(PMS_Tools.HasError);
			Assert.Contains("Данные не были прочитаны", PMS_Tools.m_GetLog());
			Assert.DoesNotContain("Последний бэкап", PMS_Tools.m_GetLog());
		}

		[Fact]
		public void m_Tick_BacksUpAndMaintainsDatabase()
		{
			var v_Service = m_StartService("HMS");

			v_Service.m_OnTimedEvent(null, null);

			Assert.False(PMS_Tools.HasError, PMS_Tools.m_GetLog());
			var v_Name = "HMS_" + DateTime.Now.ToString("yyyyMMdd");
			foreach (var v_File in new[] { "HMS/Data/" + v_Name + ".bak.7z", "HMS/Log/" + v_Name + ".trn.7z" })
			{
				var v_Out = Path.Combine(v_Dir, "out");
				// 7zr extracts each archive into out, and the inner file is the archive name
				// without .7z. Both files hold the database's XML, since the SQL process writes it
				// for data and log backups alike.
				Process.Start(new ProcessStartInfo("7zr", string.Format("x -y -o\"{0}\" \"{1}\"", v_Out, Path.Combine(v_Backups, v_File))) { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
				Assert.Contains("<Database Name=\"HMS\">", File.ReadAllText(Path.Combine(v_Out, Path.GetFileNameWithoutExtension(v_File))));
			}
			var v_Database = XDocument.Load(v_StandIns.Databases).Root.Element("Database");
			Assert.All(v_Database.Elements("Table"), t => Assert.NotNull(t.Attribute("StatisticsUpdated")));
			var v_Indexes = v_Database.Descendants("Index").ToDictionary(i => (string)i.Attribute("Name"), i => (double)i.Attribute("Fragmentation"));
			// PK_Patients was rebuilt to 0. IX_Patients_LastName keeps 0.6, because the SQL
			// process's fragmentation query lists only values above 1.
			Assert.Equal(0, v_Indexes["PK_Patients"]);
			Assert.Equal(0.6, v_Indexes["IX_Patients_LastName"]);
			// The service first asks for ONLINE = ON, gets error 1712, and must then retry the
			// same index with ONLINE = OFF; the lock is needed because output lines arrive on
			// another thread.
			lock (v_StandIns.SqlOutput)
				Assert.Matches("ALTER INDEX \\[PK_Patients\\].*ONLINE = ON.*\\s+Msg 1712.*\\s+ALTER INDEX \\[PK_Patients\\].*ONLINE = OFF", v_StandIns.SqlOutput.ToString());
		}

		[Fact]
		public void m_Tick_UnknownDatabaseErrorIsLoggedAndMailed()
		{
			var v_Service = m_StartService("Missing");

			v_Service.m_OnTimedEvent(null, null);

			Assert.True(PMS_Tools.HasError);
			Assert.Contains("Произошла ошибка при бэкапировании базы Missing", PMS_Tools.m_GetLog());
			string v_Mail = null;
			// Polls up to 50 times, 100 ms apart, for the last message printed complete between
			// the MESSAGE FOLLOWS and END MESSAGE markers of aiosmtpd.
			for (int i = 0; i < 50 && v_Mail == null; i++, Thread.Sleep(100))
				lock (v_StandIns.MailOutput)
					v_Mail = v_StandIns.MailOutput.ToString().Split(new[] { "MESSAGE FOLLOWS" }, StringSplitOptions.None).Skip(1)
						.Select(m => m.Split(new[] { "------------ END MESSAGE" }, StringSplitOptions.None)).Where(m => m.Length > 1).Select(m => m[0]).LastOrDefault();
			Assert.NotNull(v_Mail);
			Assert.Contains("To: admin@localhost", v_Mail);
			// The body follows the first blank line and is base64-encoded UTF-8, decoded so the
			// Russian text can be matched.
			var v_Body = Encoding.UTF8.GetString(Convert.FromBase64String(v_Mail.Substring(v_Mail.IndexOf("\n\n", StringComparison.Ordinal)).Trim()));
			Assert.Contains("Произошла ошибка при бэкапировании базы Missing", v_Body);
		}

		[Fact]
		public void m_Stop_DisconnectsShareAndWritesEventLog()
		{
			var v_Service = m_StartService("HMS");
			var v_Access = (UNCAccess)typeof(HMSBackupService).GetField("v_access", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(v_Service);

			v_Service.m_Stop();

			var v_Entries = new EventLog(EventLog.LogNameFromSourceName("HMSBackupService", ".")).Entries;
			Assert.Equal("Сервис остановлен", v_Entries[v_Entries.Count - 1].Message);
			// Already disconnected by OnStop; connecting again works.
			Assert.False(v_Access.NetUseDelete());
			Assert.True(new UNCAccess(v_Backups, "backup", "TEST", "secret").NetUseDelete());
		}
	}
}
