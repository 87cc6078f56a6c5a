using System.Diagnostics;
using System.Text;
using System.Security.Cryptography;

namespace HMSBackup.CommonFunctions
{
	/// <summary>
	/// Вспомогательные функции.
	/// </summary>
	class PMS_Tools
	{
		/// <summary>
		/// Буфер для текста из лога.
		/// </summary>
		public static StringBuilder LogText = new StringBuilder();
		/// <summary>
		/// Если в логе был вызван WriteLog(v_Data, false), то принимает значение true.
		/// Используется для отсылки письма, в котором есть только текст лога (если в логе были ошибки).
		/// </summary>
		public static bool HasError = false;

		/// <summary>
		/// Записывает в лог.
		/// </summary>
		/// <param name="v_Data">Текст для лога.</param>
		/// <param name="v_IsOk">Если true - текст воспринимается как норма, 
		/// его не нужно рассылать админу, иначе false - рассылка происходит.</param>
		public static void m_WriteLog(string v_Data, bool v_IsOk)
		{
			// Any single error entry marks the whole run for mailing until m_ClearLog resets the
			// flag.
			if (!v_IsOk)
				HasError = true;

			// Text is buffered before the event log write, so it still reaches the email if
			// writing to the event log fails.
			LogText.AppendLine(v_Data);
			try
			{
				// Failures are swallowed, for example when the event source could not be created.
				EventLog.WriteEntry("HMSBackupService", v_Data, v_IsOk ? EventLogEntryType.Information : EventLogEntryType.Error);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Записывает в лог.
		/// Текст воспринимается как норма, его не нужно рассылать админу.
		/// </summary>
		/// <param name="v_Data">Текст для лога.</param>
		public static void m_WriteLog(string v_Data)
		{
			m_WriteLog(v_Data, true);
		}

		/// <summary>
		/// Получает весь текст из лога.
		/// </summary>
		/// <returns></returns>
		public static string m_GetLog()
		{
			return LogText.ToString();
		}

		/// <summary>
		/// Очищает лог.
		/// </summary>
		public static void m_ClearLog()
		{
			// HasError is reset together with the text so that the flag and the buffer always
			// describe the same run.
			LogText.Clear();
			HasError = false;
		}
	}
}
