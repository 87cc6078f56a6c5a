/*
 * Tests, on real files in the folder that BackupFolder names in the configuration, that
 * compressing a .bak moves its .7z into the target folder while an existing .7z is left where it
 * is, and that the backup strainer keeps recent backups plus the earliest file of each older
 * month. xUnit builds a new instance for each test, so the constructor gives every test an empty
 * folder with a target subfolder and a cleared log, and Dispose removes the folder.
 */
using System;
using System.IO;
using System.Linq;
using HMSBackup.CommonFunctions;
using Xunit;

namespace HMSBackup.Tests
{
	public class BackupFileTests : IDisposable
	{
		private readonly string v_Dir = System.Configuration.ConfigurationManager.AppSettings["BackupFolder"];

		public BackupFileTests()
		{
			if (Directory.Exists(v_Dir)) Directory.Delete(v_Dir, true);
			Directory.CreateDirectory(Path.Combine(v_Dir, "target"));
			PMS_Tools.m_ClearLog();
		}

		public void Dispose()
		{
			Directory.Delete(v_Dir, true);
		}

		[Fact]
		public void m_Compress_MovesArchiveAndLeavesArchivesAlone()
		{
			var v_Bak = Path.Combine(v_Dir, "HMS_20240305.bak");
			var v_7z = Path.Combine(v_Dir, "HMS_20240304.bak.7z");
			File.WriteAllText(v_Bak, "backup");
			File.WriteAllText(v_7z, "archive");

			PMS_CompressFile.m_CompressAndDeleteFile(v_Bak, Path.Combine(v_Dir, "target"));
			PMS_CompressFile.m_CompressAndDeleteFile(v_7z, Path.Combine(v_Dir, "target"));

			Assert.Equal(new[] { "HMS_20240305.bak.7z" }, Directory.GetFiles(Path.Combine(v_Dir, "target")).Select(Path.GetFileName));
			Assert.Equal(new[] { v_7z }, Directory.GetFiles(v_Dir));
			Assert.False(PMS_Tools.HasError, PMS_Tools.m_GetLog());
		}

		[Fact]
		public void m_Strainer_KeepsRecentAndEarliestOldFileOfEachMonth()
		{
			var v_Settings = new DBSettings { Name = "HMS" };
			Func<DateTime, string> v_FileName = d => "HMS_" + d.ToString("yyyyMMdd") + ".bak.7z";
			Directory.CreateDirectory(v_Settings.DataPathDir);
			var v_Today = DateTime.Now.Date;
			var v_Kept = new[] { v_Today, v_Today.AddDays(-3), v_Today.AddDays(-9) }.ToList();
			var v_Deleted = new System.Collections.Generic.List<DateTime>();
			foreach (var v_Month in new[] { new DateTime(2024, 1, 1), new DateTime(2024, 2, 1), new DateTime(2024, 5, 1) })
			{
				// Days 20, 10, 15 and 25 of the month, written in that order: day 10 is the
				// earliest, so it alone must stay, and the other three must be deleted.
				var v_Days = new[] { 20, 10, 15, 25 }.Select(d => v_Month.AddDays(d - 1)).ToList();
				v_Kept.Add(v_Days[1]);
				v_Deleted.AddRange(v_Days.Where(d => d != v_Days[1]));
				// Created in scrambled order: a later file first.
				foreach (var v_Day in v_Days)
					File.WriteAllText(Path.Combine(v_Settings.DataPathDir, v_FileName(v_Day)), "");
			}
			// At this point the first three kept dates are today and 3 and 9 days back, so these
			// recent files are written and expected to stay.
			foreach (var v_Day in v_Kept.Take(3))
				File.WriteAllText(Path.Combine(v_Settings.DataPathDir, v_FileName(v_Day)), "");

			PMS_BackupStrainer.m_BackupStrainer(v_Settings);

			Assert.Equal(v_Kept.Select(v_FileName).OrderBy(n => n),
				Directory.GetFiles(v_Settings.DataPathDir).Select(Path.GetFileName).OrderBy(n => n));
			// The name of each deleted file must appear in the log.
			Assert.All(v_Deleted, d => Assert.Contains(v_FileName(d), PMS_Tools.m_GetLog()));
		}
	}
}
