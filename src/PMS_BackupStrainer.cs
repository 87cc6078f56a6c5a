using System;
using System.IO;
using HMSBackup.CommonFunctions;

namespace HMSBackup
{
	/// <summary>
	/// Очищает устаревшие файлы бэкапов.
	/// </summary>
	class PMS_BackupStrainer
	{
		/// <summary>
		/// Очищает устаревшие файлы бэкапов.
		/// </summary>
		/// <param name="dir">Путь к папке с файлами.</param>
		/// <param name="name">Имя базы.</param>
		/// <param name="mask">Маска файла: trn, bak, etc.</param>
		protected static void m_FileStrainer(string dir, string name, string mask)
		{
			string[] v_Files = Directory.GetFiles(dir, name + "_*" + mask + "*");
			if (v_Files.Length > 0)
			{
				// Создаем массив дат, Year, Month, Day
				var v_Dates = new DateTime[v_Files.Length];

				// Разбираем имена файлов на дату и записываем ее в v_Dates
				for (int i = 0; i < v_Files.Length; i++)
				{
					string v_FileName = Path.GetFileNameWithoutExtension(v_Files[i]).Substring((name + "_").Length);
					int v_Year = Int32.Parse(v_FileName.Substring(0, 4)); v_FileName = v_FileName.Substring(4);
					int v_Month = Int32.Parse(v_FileName.Substring(0, 2)); v_FileName = v_FileName.Substring(2);
					int v_Day = Int32.Parse(v_FileName.Substring(0, 2));

					v_Dates[i] = new DateTime(v_Year, v_Month, v_Day);
				}

				// Создаем массив для обозначения "не обработан" (0), "оставить" (1), "удалить" (-1)
				var v_ToDelete = new int[v_Files.Length];

				// Заполняем единицами все файлы, которые не старше 10 дней
				for (int i = 0; i < v_Files.Length; i++)
				{
					// A file from 10 or more days ago counts as old and goes into the monthly
					// selection; newer ones are always kept.
					if (v_Dates[i].AddDays(10) < DateTime.Now.Date) continue;
					v_ToDelete[i] = 1;
				}

				// Просматриваем все файлы, за исключением тех, которые не старше 10 дней
				for (int i = 0; i < v_Files.Length; i++)
				{
					// Each unprocessed old file starts a group for its month; within that month
					// only the earliest old file is kept and the rest are marked -1.
					if (v_ToDelete[i] != 0) continue;

					int tempind = i;
					// Сравниваем с остальными
					for (int j = i + 1; j < v_Files.Length; j++)
					{
						// Если файл уже обработан, то данный шаг пропускаем
						if (v_ToDelete[j] != 0)
						{
							continue;
						}

						// Если месяц и год одни и те же, значит мы нашли файл, не подходящий под условия
						if (v_Dates[i].Month == v_Dates[j].Month && v_Dates[i].Year == v_Dates[j].Year)
						{
							// Оставляем более ранний файл
							if (v_Dates[j] < v_Dates[tempind])
							{
								// A new earlier candidate in the same month replaces the current
								// one, which is then marked for deletion.
								v_ToDelete[tempind] = -1;
								tempind = j;
								// Помечаем его как оставляемый
								v_ToDelete[tempind] = 1;
							}
							else
								v_ToDelete[j] = -1;
						}
					}

					// Если tempind остался прежним, значит этот файл нужно оставить
					if (tempind == i)
						v_ToDelete[i] = 1;
					else
						// в противном случае, файл нужно удалить
						v_ToDelete[i] = -1;
				}

				// Список удаляемых файлов
				string DeleteFiles = string.Empty;
				// удаляем помеченные на удаление файлы
				for (int i = 0; i < v_Files.Length; i++)
				{
					if (v_ToDelete[i] != -1) continue;
					DeleteFiles = DeleteFiles + v_Files[i] + "\n";
					// Files that have already vanished are skipped so that the loop carries on.
					if (File.Exists(v_Files[i])) File.Delete(v_Files[i]);
				}

				if (!String.IsNullOrEmpty(DeleteFiles))
					PMS_Tools.m_WriteLog(string.Format("Список файлов на удаление:\n{0}", DeleteFiles));
			}
		}

		/// <summary>
		/// Чистит старые бэкапы.
		/// </summary>
		public static void m_BackupStrainer(DBSettings bs)
		{
			try
			{
				// .trn files are cleaned only when log backups are enabled.
				m_FileStrainer(bs.DataPathDir, bs.Name, "bak");
				if (bs.IsLogBackup)
				{
					m_FileStrainer(bs.LogPathDir, bs.Name, "trn");
				}
			}
			catch (Exception ex)
			{
				PMS_Tools.m_WriteLog(string.Format("Произошла ошибка при удалении старых бэкапов базы {0}:\n{1}", bs.Name, ex), false);
			}
		}

		/// <summary>
		/// Получает дату последнего бэкапа.
		/// </summary>
		/// <returns></returns>
		public static DateTime m_GetLastBackupDate(string dir, string name, string mask)
		{
			var MaxDate = DateTime.MinValue;

			// Создаем папку, если ее нет
			if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

			var Files = Directory.GetFiles(dir, name + "_*" + mask + "*");
			if (Files.Length > 0)
			{
				foreach (string curfilename in Files)
				{
					// Same yyyyMMdd name layout as in m_FileStrainer; a file not in that layout
					// throws, which in OnStart stops the service.
					string v_FileName = Path.GetFileNameWithoutExtension(curfilename).Substring((name + "_").Length);
					int v_Year = Int32.Parse(v_FileName.Substring(0, 4)); v_FileName = v_FileName.Substring(4);
					int v_Month = Int32.Parse(v_FileName.Substring(0, 2)); v_FileName = v_FileName.Substring(2);
					int v_Day = Int32.Parse(v_FileName.Substring(0, 2));

					DateTime v_Date = new DateTime(v_Year, v_Month, v_Day);

					if (v_Date > MaxDate)
						MaxDate = v_Date;
				}
			}

			// DateTime.MinValue when no file matches.
			return MaxDate;
		}

		/// <summary>
		/// Создает папки с бэкапами, если их нет.
		/// </summary>
		/// <param name="bs">Настройки базы.</param>
		public static void m_CreateBackupDirs(DBSettings bs)
		{
			if (!Directory.Exists(bs.DataPathDir)) Directory.CreateDirectory(bs.DataPathDir);
			if (bs.IsLogBackup)
			{
				if (!Directory.Exists(bs.LogPathDir)) Directory.CreateDirectory(bs.LogPathDir);
			}
		}

	}
}
