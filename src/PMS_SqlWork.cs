/*
 * Runs SQL Server maintenance for one database described by DBSettings: a full backup and an
 * optional log backup, shrink, statistics update and index rebuild. Each public method builds its
 * SQL by filling the templates below with names escaped through m_QuoteName or m_QuoteLiteral. It
 * opens its own connection, from ConnectionString with a timeout key appended, so ConnectionString
 * must end with a separator. Every exception is caught and logged, so callers never see a failure.
 * Backups are written to the temp directory, then compressed and moved by PMS_CompressFile.
 */
using HMSBackup.CommonFunctions;
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;

namespace HMSBackup
{
    class PMS_SqlWork
    {
        /// <summary>
        /// {0} is the bracket-escaped database name, {1} the target directory and {2} the file base
        /// name, both literal-escaped. NOINIT appends to an existing file of the same name instead
        /// of overwriting it.
        /// </summary>
        const string DATA_SCRIPT = @"BACKUP DATABASE [{0}] TO DISK = N'{1}\{2}.bak' WITH RETAINDAYS = 14, NOFORMAT, NOINIT, NAME = N'{2}', SKIP, REWIND, NOUNLOAD,  STATS = 10";
        const string LOG_SCRIPT  = @"BACKUP LOG [{0}] TO DISK = N'{1}\{2}.trn' WITH  RETAINDAYS = 2, NOFORMAT, NOINIT,  NAME = N'{2}', SKIP, REWIND, NOUNLOAD,  STATS = 10";
        const string SHRINK_DB   = @"DBCC SHRINKDATABASE('{0}')";
        /// <summary>
        /// {1} is inserted without escaping because GET_TABLES already returns QUOTENAME'd
        /// schema.table text.
        /// </summary>
        const string UPDATE_STATISTIC = @"UPDATE STATISTICS [{0}].{1} WITH FULLSCAN";
        const string GET_TABLES = @"SELECT QUOTENAME(S.name) + '.' + QUOTENAME(T.name) as TableName FROM [{0}].[sys].[tables] T Inner Join [{0}].[sys].[schemas] S on T.schema_id = S.schema_id";
        /// <summary>
        /// Use switches the connection to the database, so the sys views are read there.
        /// Fragmentation at or below 1% and unnamed indexes (heaps) are excluded, and LIMITED keeps
        /// the scan cheap.
        /// </summary>
        const string GET_TABLE_INDEX_FRAGMENTATION_SCRIPT = @"Use [{0}];
SELECT QUOTENAME(sh.name) + '.' + QUOTENAME(t.name) as TableName, i.name as IndexName, s.*  
FROM sys.dm_db_index_physical_stats(DB_ID('{1}'),NULL, NULL, NULL, 'LIMITED') s
inner join sys.tables t on t.object_id = s.object_id 
Inner Join sys.schemas sh on T.schema_id = sh.schema_id
inner join sys.indexes i on t.object_id = i.Object_id and s.index_id = i.index_id 
WHERE avg_fragmentation_in_percent > 1 and i.Name is not NULL";
        /// <summary>
        /// {3} receives ON or OFF, choosing an online or offline rebuild.
        /// </summary>
        const string REBUILD_INDEX_SCRIPT = @"ALTER INDEX [{2}] ON [{0}].{1} REBUILD PARTITION = ALL WITH ( PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON, ONLINE = {3}, SORT_IN_TEMPDB = ON );";

        /// <summary>
        /// Doubles ']' so the value can sit inside [ ] brackets, for example a]b becomes a]]b; null
        /// is returned unchanged.
        /// </summary>
        static string m_QuoteName(string v_Value)
        {
            return v_Value == null ? v_Value : v_Value.Replace("]", "]]");
        }

        /// <summary>
        /// Doubles single quotes for use inside '...' literals, for example O'Brien becomes
        /// O''Brien; null is returned unchanged.
        /// </summary>
        static string m_QuoteLiteral(string v_Value)
        {
            return v_Value == null ? v_Value : v_Value.Replace("'", "''");
        }

        /// <summary>
        /// Probes write and delete rights by creating and removing backupTest.txt. Any exception,
        /// from either step, yields false, and an existing file with that name is overwritten and
        /// deleted.
        /// </summary>
        static bool m_CheckRightsToWrite(string v_Dir)
        {
            try
            {
                System.IO.File.WriteAllText(Path.Combine(v_Dir, "backupTest.txt"), "Ok!");
                System.IO.File.Delete(Path.Combine(v_Dir, "backupTest.txt"));
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public static void m_BackupData(DBSettings bs)
        {
            DateTime dt = DateTime.Now;
            try
            {
                // Set before any work, so LastBackup advances even when the backup then fails.
                bs.LastBackup = dt;
                // BACKUP TO DISK paths are resolved by the SQL Server instance, so this local temp
                // path is only usable when the server can reach the same location.
                string v_TempDir = System.IO.Path.GetTempPath();
                bool v_IsCorrectDir = m_CheckRightsToWrite(v_TempDir);
                if (!v_IsCorrectDir) throw new Exception("Не достаточно прав для создания и удаления временных файлов по адресу " + v_TempDir);

                PMS_Tools.m_WriteLog("Начали бэкап базы " + bs.Name);
                v_IsCorrectDir = m_CheckRightsToWrite(bs.DataPathDir);
                if (!v_IsCorrectDir) throw new Exception("Не достаточно прав для создания и удаления файлов по адресу " + bs.DataPathDir);

                // The date suffix makes the same base name serve the .bak and .trn files, for
                // example Shop_yyyyMMdd.bak and Shop_yyyyMMdd.trn.
                string v_CurrentDBName = bs.Name + "_" + dt.ToString("yyyyMMdd");

                //Удаляем архивы сделанные раньше заданного кол-ва дней. 
                PMS_BackupStrainer.m_BackupStrainer(bs);
                //Делаем полный бэкап Базы
                using (var v_Connection = new SqlConnection(bs.ConnectionString + string.Format("timeout={0};", bs.BackupTimeOut)))
                {
                    var v_Command = new SqlCommand(string.Format(DATA_SCRIPT, m_QuoteName(bs.Name), m_QuoteLiteral(v_TempDir), m_QuoteLiteral(v_CurrentDBName)), v_Connection);
                    v_Command.CommandTimeout = bs.BackupTimeOut;
                    // Logs the exact statement sent, after escaping.
                    PMS_Tools.m_WriteLog(string.Format(DATA_SCRIPT, m_QuoteName(bs.Name), m_QuoteLiteral(v_TempDir), m_QuoteLiteral(v_CurrentDBName)));
                    v_Connection.Open();
                    v_Command.ExecuteNonQuery();
                    // The connection is closed after each command and reopened for the next one.
                    v_Connection.Close();
                    PMS_Tools.m_WriteLog("Сделали бэкап данных базы " + bs.Name);

                    //Архивируем
                    PMS_CompressFile.m_CompressAndDeleteFile(string.Format(@"{0}\{1}.bak", v_TempDir, v_CurrentDBName), bs.DataPathDir);
                    
                    //Делаем бэкап лога транзакций, если необходимо
                    if (bs.IsLogBackup)
                    {
                        // Reuses the same connection object, which was closed after the data
                        // backup.
                        v_Command = new SqlCommand(string.Format(LOG_SCRIPT, m_QuoteName(bs.Name), m_QuoteLiteral(v_TempDir), m_QuoteLiteral(v_CurrentDBName)), v_Connection);
                        v_Command.CommandTimeout = bs.BackupTimeOut;
                        v_Connection.Open();
                        v_Command.ExecuteNonQuery();
                        v_Connection.Close();
                        PMS_Tools.m_WriteLog("Сделали бэкап лога базы " + bs.Name);
                        // The log file goes to LogPathDir, while the data backup went to
                        // DataPathDir.
                        PMS_CompressFile.m_CompressAndDeleteFile(string.Format(@"{0}\{1}.trn", v_TempDir, v_CurrentDBName), bs.LogPathDir);
                    }    
                }
            }
            catch (Exception e)
            {
                PMS_Tools.m_WriteLog(string.Format("Произошла ошибка при бэкапировании базы {0}:\n{1}", bs.Name, e), false);
            }
        }

        public static void m_ShrinkDataBase(DBSettings bs)
        {
            try
            {
                PMS_Tools.m_WriteLog("Начали сжатие базы " + bs.Name);
                var v_Timeout = bs.BackupTimeOut;
                using (var v_Connection = new SqlConnection(bs.ConnectionString + string.Format("timeout={0};", v_Timeout)))
                {
                    // SHRINK_DB places the name inside quotes, so literal escaping is used here
                    // rather than bracket escaping.
                    var v_Command = new SqlCommand(string.Format(SHRINK_DB, m_QuoteLiteral(bs.Name)), v_Connection);
                    v_Command.CommandTimeout = v_Timeout;
                    v_Connection.Open();
                    v_Command.ExecuteNonQuery();
                    v_Connection.Close();
                    PMS_Tools.m_WriteLog("Сделали сжатие базы " + bs.Name);
                }
            }
            catch (Exception e)
            {
                PMS_Tools.m_WriteLog(string.Format("Произошла ошибка при сжатие базы {0}:\n{1}", bs.Name, e), false);
            }
        }

        public static void m_RebildStatistic(DBSettings bs)
        {
            try
            {
                PMS_Tools.m_WriteLog("Начали обновление статистики базы " + bs.Name);
                var v_Timeout = bs.BackupTimeOut;
                using (var v_Connection = new SqlConnection(bs.ConnectionString + string.Format("timeout={0};", v_Timeout)))
                {
                    
                    // The database name goes inside [ ], so bracket escaping applies. Fill opens
                    // and closes the closed connection itself.
                    var v_Adapter = new SqlDataAdapter(string.Format(GET_TABLES, m_QuoteName(bs.Name)), v_Connection);
                    var v_Table = new DataTable();
                    v_Adapter.Fill(v_Table);
                    foreach (DataRow v_Row in v_Table.Rows)
                    {
                        // Column 0 is TableName, already quoted as [schema].[table].
                        var v_TableName = v_Row[0].ToString();
                        var v_Command = new SqlCommand(string.Format(UPDATE_STATISTIC, m_QuoteName(bs.Name), v_TableName), v_Connection);
                        v_Command.CommandTimeout = v_Timeout;
                        // A failure on any table stops the loop, so the remaining tables are
                        // skipped and the error is logged once by the outer catch.
                        v_Connection.Open();
                        v_Command.ExecuteNonQuery();
                        v_Connection.Close();
                    }
                    PMS_Tools.m_WriteLog("Сделали обновление статистики базы " + bs.Name);
                }
            }
            catch (Exception e)
            {
                PMS_Tools.m_WriteLog(string.Format("Произошла ошибка при обновлении статистики базы {0}:\n{1}", bs.Name, e), false);
            }
        }

        public static void m_RebildIndexes(DBSettings bs)
        {
            try
            {
                PMS_Tools.m_WriteLog("Начали обновление индексов базы " + bs.Name);
                var v_Timeout = bs.BackupTimeOut;
                using (var v_Connection = new SqlConnection(bs.ConnectionString + string.Format("timeout={0};", v_Timeout)))
                {

                    // The name is used twice: bracket-escaped for Use [..] and literal-escaped for
                    // DB_ID('..').
                    var v_Adapter = new SqlDataAdapter(string.Format(GET_TABLE_INDEX_FRAGMENTATION_SCRIPT, m_QuoteName(bs.Name), m_QuoteLiteral(bs.Name)), v_Connection);
                    var v_Table = new DataTable();
                    v_Adapter.Fill(v_Table);
                    foreach (DataRow v_Row in v_Table.Rows)
                    {
                        var v_TableName = v_Row["TableName"].ToString();
                        var v_IndexName = v_Row["IndexName"].ToString();
                        // The connection is opened before the try so that the online attempt and
                        // the offline retry share it.
                        v_Connection.Open();
                        try
                        {
                            var v_Command = new SqlCommand(string.Format(REBUILD_INDEX_SCRIPT, m_QuoteName(bs.Name), v_TableName, m_QuoteName(v_IndexName), "ON"), v_Connection);
                            v_Command.CommandTimeout = v_Timeout;
                            v_Command.ExecuteNonQuery();
                        }
                        catch (Exception)
                        {
                            //Не все версии сервера поддерживают ON-line переиндексацию.
                            var v_Command = new SqlCommand(string.Format(REBUILD_INDEX_SCRIPT, m_QuoteName(bs.Name), v_TableName, m_QuoteName(v_IndexName), "OFF"), v_Connection);
                            // Any exception from the online attempt triggers the offline retry,
                            // not only lack of online support. If the retry also throws, the
                            // remaining indexes are skipped and the connection is left for the
                            // using block to dispose.
                            v_Command.CommandTimeout = v_Timeout;
                            v_Command.ExecuteNonQuery();
                        }
                        // This close is reached only when one of the two attempts succeeded.
                        v_Connection.Close();
                    }
                    PMS_Tools.m_WriteLog("Сделали обновление индексов базы " + bs.Name);
                }
            }
            catch (Exception e)
            {
                PMS_Tools.m_WriteLog(string.Format("Произошла ошибка при обновлении индексов базы {0}:\n{1}", bs.Name, e), false);
            }
        }
    }
}
