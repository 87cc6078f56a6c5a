using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using HMSBackup.CommonFunctions;

namespace HMSBackup
{
    /// <summary>
    /// Служба бэкапов.
    /// </summary>
    public class HMSBackupService : ServiceBase
    {
        #region Variables

        /// <summary>
        /// Файл настроек.
        /// </summary>
        private const string FILE_NAME = "Settings.xml";

        /// <summary>
        /// Объект доступа к сетевой папке, на которую скидываются бэкапы.
        /// </summary>
        private UNCAccess v_access;

        /// <summary>
        /// Тут хранятся полученные из xml настройки баз.
        /// </summary>
        private readonly List<DBSettings> v_bases = new List<DBSettings>();

        /// <summary>
        /// Таймер. На его событии будет осуществляться контроль бэкапов.
        /// </summary>
        private readonly System.Timers.Timer v_aTimer = new System.Timers.Timer();

        /// <summary>
        /// Необходимая переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Папка с файлом настроек. Он должен быть в той же папке, где и службы.
        /// </summary>
        public string SettingsFolder;

        #endregion

        /// <summary>
        /// Registers the timer before OnStart runs, so the first tick can fire about 30 seconds
        /// after construction whether or not the settings have been read yet.
        /// </summary>
        public HMSBackupService()
        {
            // Sets ServiceName to "Service1", while the installer registers "HMSBackupService" and
            // the event log source uses "HMSBackupService" too.
            InitializeComponent();
            //Связываем таймер с его событием.
            v_aTimer.Elapsed += m_OnTimedEvent;
            //Устанавливаем интервал времени - раз в пол-минуты.
            v_aTimer.Interval = 30000;
            //Включаем таймер.
            v_aTimer.Enabled = true;
            //Получаем папку, в которой находится служба.
            SettingsFolder = AppDomain.CurrentDomain.BaseDirectory;
            //Поддерживаем таймер "живым" до тех пор, пока работает та функция, которая вызвала вызов этого метода.
            GC.KeepAlive(v_aTimer);
        }

        /// <summary>
        /// Запуск службы.
        /// </summary>
        /// <param name="args">Агрументы запуска службы.</param>
        protected override void OnStart(string[] args)
        {
            // Creating an event source needs administrative rights; if creation fails, the error
            // goes only into the in-memory log and EventLog writes in PMS_Tools are swallowed.
            if (!EventLog.SourceExists("HMSBackupService"))
            {
                try
                {
                    EventLog.CreateEventSource("HMSBackupService", "HMSBackupService");
                }
                catch (Exception ex)
                {
                    PMS_Tools.m_WriteLog("Ошибка: " + ex, false);
                }
            }

            // Points this service's own EventLog component at the custom log; PMS_Tools writes
            // through the static EventLog.WriteEntry instead.
            EventLog.Log = "HMSBackupService";
            PMS_Tools.m_WriteLog("Сервис запущен " + DateTime.Now);

            try
            {
                // The same "BackupFolder" key is read again by DBSettings.DataPathDir and
                // LogPathDir, so both must agree on one root.
                string shareUncPath = ConfigurationManager.AppSettings["BackupFolder"];

                // Ниже все для работы с сетевой папкой, куда скидываем бэкапы
                string shareUsername = ConfigurationManager.AppSettings["BackupFolderUserName"];
                string shareDomain = ConfigurationManager.AppSettings["BackupFolderUserDomain"];
                string sharePassword = ConfigurationManager.AppSettings["BackupFolderUserPassword"];

                // Авторизуемся на шаре, если в настройках указан пользователь.
                if (!string.IsNullOrWhiteSpace(shareUsername))
                {
                    // Created only when a user name is set; OnStop releases the connection only if
                    // this object exists.
                    v_access = new UNCAccess(shareUncPath, shareUsername, shareDomain, sharePassword);
                }

                // Читаем настройки.
                string path = System.IO.Path.Combine(SettingsFolder, FILE_NAME);

                DataSet dsSettings = new DataSet();
                // ReadXml turns each repeated element into a row, and every table it creates is
                // treated as a list of database settings.
                dsSettings.ReadXml(path);

                foreach (DataTable dataTable in dsSettings.Tables)
                {
                    foreach (DataRow drow in dataTable.Rows)
                    {
                        try
                        {
                            var dbSettings = new DBSettings();

                            // Опциональная настройка.
                            if (dataTable.Columns.Contains("TimeOut") && drow["TimeOut"] != null && drow["TimeOut"] != DBNull.Value)
                            {
                                dbSettings.BackupTimeOut = Convert.ToInt32(drow["TimeOut"]);
                            }

                            dbSettings.Name = drow["Name"].ToString();
                            // The column name "ConnctionString" must match the XML element
                            // exactly, or reading the row throws.
                            dbSettings.ConnectionString = drow["ConnctionString"].ToString();
                            dbSettings.BackupDaysInterval = Convert.ToInt32(drow["BackupDaysInterval"]);

                            // Rejects intervals outside 1..999 days so the due-time arithmetic in
                            // m_OnTimedEvent stays within DateTime range.
                            if (dbSettings.BackupDaysInterval < 1 || dbSettings.BackupDaysInterval > 999)
                                throw new Exception("Интервал бэкапа должен быть целым числом от 1 до 999.");

                            // Time is the time of day added to the last backup date, e.g. "02:30"
                            // means 02:30 on the due day.
                            dbSettings.time = TimeSpan.Parse(drow["Time"].ToString());

                            if (dataTable.Columns.Contains("IsLogBackup") && drow["IsLogBackup"] != null && drow["IsLogBackup"] != DBNull.Value)
                                dbSettings.IsLogBackup = Convert.ToBoolean(drow["IsLogBackup"]);

                            // Must run before m_GetLastBackupDate, which lists files in
                            // DataPathDir.
                            PMS_BackupStrainer.m_CreateBackupDirs(dbSettings);

                            // Only .bak files in the Data folder set LastBackup; with none, it is
                            // DateTime.MinValue, so the first tick backs the database up at once.
                            dbSettings.LastBackup = PMS_BackupStrainer.m_GetLastBackupDate(dbSettings.DataPathDir, dbSettings.Name, "bak");
                            PMS_Tools.m_WriteLog("Последний бэкап " + dbSettings.Name + " " + dbSettings.LastBackup.ToShortDateString()); v_bases.Add(dbSettings);
                        }
                        catch (Exception ex)
                        {
                            PMS_Tools.m_WriteLog(String.Format("Ошибка чтения настроек базы {0}: {1}\r\n{2}\r\n{3}", drow["Name"], ex.Message,
                                                               ex.StackTrace, ex.Source), false);
                            // One bad row aborts the whole start: the outer catch logs it and
                            // stops the service, and rows read earlier stay in v_bases.
                            throw;
                        }
                    }
                }

                PMS_Tools.m_WriteLog("Настройки успешно прочитаны");
            }
            catch (Exception ex)
            {
                PMS_Tools.m_WriteLog("Данные не были прочитаны. Возникла ошибка:"
                                     + ex.Message + "\r\n" + ex.StackTrace + "\r\n" + ex.Source, false);
                // Stop() from inside OnStart ends the service after the error has been logged as
                // an error.
                Stop();
            }
        }

        /// <summary>
        /// Особождение ресурсов.
        /// </summary>
        /// <param name="disposing">True - освобождать управляемые и неуправляемые
        /// ресурсы; false - освобождать только неуправляемые ресурсы.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Срабатывает на останов службы.
        /// </summary>
        protected override void OnStop()
        {
            // Releases the network share connection opened in OnStart.
            if (v_access != null)
                v_access.NetUseDelete();

            PMS_Tools.m_WriteLog("Сервис остановлен");
            // Clears the list so a later tick finds nothing to process.
            v_bases.Clear();
        }

        /// <summary>
        /// Тут осуществляется контроль бэкапов. Вызывается по таймеру.
        /// </summary>
        public void m_OnTimedEvent(object source, ElapsedEventArgs e)
        {
            //Выключаем на время работы таймер.
            v_aTimer.Interval = 600000;
            // Stopping plus the 10-minute interval keep ticks from overlapping while backups run;
            // the finally block restarts the timer, so the next check comes 10 minutes after this
            // one ends.
            v_aTimer.Stop();

            try
            {
                // The log buffer covers one tick only, so each email holds just the text of this
                // run.
                PMS_Tools.m_ClearLog();
                foreach (var dbSettings in v_bases)
                {
                    //Если время бэкапа для данной базы наступило, то проверяем ее.
                    if (dbSettings.LastBackup.Date.Add(dbSettings.time).AddDays(dbSettings.BackupDaysInterval) <=
                        DateTime.Now)
                    {
                        PMS_Tools.m_WriteLog(string.Format("{1}: Начали обработку базы {0}", dbSettings.Name,
                                                           DateTime.Now));
                        // LastBackup is not changed here, so the next due time depends on what
                        // m_BackupData stores in dbSettings.
                        PMS_SqlWork.m_BackupData(dbSettings);
                        PMS_SqlWork.m_RebildStatistic(dbSettings);
                        PMS_SqlWork.m_RebildIndexes(dbSettings);
                        PMS_Tools.m_WriteLog(string.Format("{1}: Закончили обработку базы {0}", dbSettings.Name,
                                                           DateTime.Now));
                    }
                }

                var logText = PMS_Tools.m_GetLog();
                // Mail goes out only if an error entry was written during this tick.
                if (!string.IsNullOrWhiteSpace(logText) && PMS_Tools.HasError)
                    PMS_Mailer.m_SenMail(logText);
            }
            catch (Exception ex)
            {
                // This error is written after the mail step, so it stays in the buffer until the
                // next tick's m_ClearLog.
                PMS_Tools.m_WriteLog("Произошла ошибка: " + ex, false);
            }
            finally
            {
                //Включаем таймер обратно
                v_aTimer.Start();
            }
        }

        /// <summary>
        /// Инициализация компонентов обработчика сервиса. 
        /// НЕ ИЗМЕНЯЙТЕ данный метод при помощи редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
