using System;
using System.Data.SqlClient;
using System.IO;
using System.Configuration;

namespace HMSBackup.CommonFunctions
{
	/// <summary>
	/// Settings for one database, filled from one row of Settings.xml.
	/// </summary>
	public class DBSettings
	{
		/// <summary>
		/// Имя базы.
		/// </summary>
		public string Name;

		/// <summary>
		/// Строка подключения к серверу.
		/// </summary>
		public string ConnectionString;

		/// <summary>
		/// Бэкапить ли лог.
		/// </summary>
		public bool IsLogBackup;

		/// <summary>
		/// Время, в котором нужно бэкапить данные.
		/// </summary>
		public TimeSpan time;

		/// <summary>
		/// Интервал, когда нужно бэкапить.
		/// </summary>
		public int BackupDaysInterval;

		/// <summary>
		/// Таймаут бэкапа в секундах.
		/// </summary>
		public int BackupTimeOut = 10 * 60; // По умолчанию 10 минут

		/// <summary>
		/// Когда был последний бэкап.
		/// </summary>
		public DateTime LastBackup;

		/// <summary>
		/// Полный путь к папке бэкапов базы Data.
		/// </summary>
		public string DataPathDir
		{
			get
			{
				// Read on every access, so a null "BackupFolder" setting throws here rather than
				// at startup.
				string BackupDir = ConfigurationManager.AppSettings["BackupFolder"];
				// Gives <BackupFolder>\<Name>\Data, e.g. D:\Backups\Shop\Data.
				return Path.Combine(BackupDir, Name, "Data");
			}
		}

		/// <summary>
		/// Полный путь к папке бэкапов базы Log.
		/// </summary>
		public string LogPathDir
		{
			get
			{
				string BackupDir = ConfigurationManager.AppSettings["BackupFolder"];
				return Path.Combine(BackupDir, Name, "Log");
			}
		}
	}
}
