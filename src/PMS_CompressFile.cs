/*
 * Packs one file into a 7z archive by running the 7zr.exe command-line tool, then deletes the
 * original and moves the archive into a target folder. A missing file is ignored. Hidden files and
 * files already ending in .gz or .7z are also left alone. Any exception is logged as an error,
 * which sets the shared flag that makes the timer handler mail the log.
 */
using System;
using System.Diagnostics;
using System.IO;
using HMSBackup.CommonFunctions;

namespace HMSBackup
{

	class PMS_CompressFile
	{
		public static void m_CompressAndDeleteFile(string v_FileName, string v_MoveToPath)
		{
			if (!File.Exists(v_FileName)) // Если нет файла - выходим
				return;
			
			try
			{
				var v_OriginalFile = new FileInfo(v_FileName);
				var v_CompressedFile = v_FileName + ".7z";

				// Если файл скрытый или уже сжат - не сжимаем
				if ((File.GetAttributes(v_OriginalFile.FullName) & FileAttributes.Hidden) != FileAttributes.Hidden &&
				    !(v_OriginalFile.Extension == ".gz" || v_OriginalFile.Extension == ".7z"))
				{
					// For "D:\b\x.bak" the arguments are: a "D:\b\x.bak.7z" "D:\b\x.bak". The
					// archive path therefore equals v_CompressedFile, which the existence check
					// below relies on.
					var v_CmdArgs = string.Format("a \"{0}.7z\" \"{0}\"", v_FileName);

					// Подготавливаем процесс, который и займется сжатием файла
					var v_Process = new Process
					                	{
					                		StartInfo =
					                			{
					                				FileName = "7zr.exe", Arguments = v_CmdArgs,
					                				UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true
					                			}
					                	};
					v_Process.Start();

					// Redirected output is read to the end before waiting, so a full output pipe
					// cannot block the tool.
					v_Process.StandardOutput.ReadToEnd();
					v_Process.WaitForExit();
					v_Process.Dispose();

					// Если сжатие прошло успешно
					if (!File.Exists(v_CompressedFile)) return;

					var v_NewFile = new FileInfo(v_CompressedFile);
					// Sizes are whole megabytes by integer division; for example, 1,572,864 bytes
					// logs as 1.
					PMS_Tools.m_WriteLog(string.Format("Файл {0} успешно сжат с {1} до {2} мегабайт.", v_FileName, v_OriginalFile.Length / 1024 / 1024, v_NewFile.Length / 1024 / 1024));

					// Удаляем исходный файл
					File.Delete(v_FileName);

					// Перемещаем сжатый файл
					var v_TempFileName = Path.GetFileName(v_CompressedFile);
					// If a file with this name is already in v_MoveToPath, File.Move throws. The
					// catch then logs an error, and the archive stays beside the already deleted
					// source.
					File.Move(v_CompressedFile, Path.Combine(v_MoveToPath, v_TempFileName));
					PMS_Tools.m_WriteLog(string.Format("Файл {0} перемещен в {1}.", v_CompressedFile, Path.Combine(v_MoveToPath, v_TempFileName)));
				}
			}
			catch (Exception ex)
			{
				PMS_Tools.m_WriteLog(string.Format("Произошла ошибка при сжатии файла {0}:\n{1}", v_FileName, ex), false);
			}

		}
	}
}
