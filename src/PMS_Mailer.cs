/*
 * Emails an error report about the backup service, holding the configured server description, the
 * current time and the given text, to the single address in the ErrorMailTo setting. If no
 * recipient is configured it returns without sending, and any failure while sending is written to
 * the log rather than thrown to the caller.
 */
using System;
using System.Net.Mail;
using System.Configuration;
using HMSBackup.CommonFunctions;

namespace HMSBackup
{
    class PMS_Mailer
    {
        public static void m_SenMail(string v_Text)
        {
            try
            {
                var v_FromServerName = ConfigurationManager.AppSettings["ServerDescription"];
                var v_To = ConfigurationManager.AppSettings["ErrorMailTo"];
                // A missing, empty or whitespace-only ErrorMailTo turns mail off quietly, with
                // nothing logged.
                if (string.IsNullOrWhiteSpace(v_To)) return;
                var v_Body = string.Format("Результат работы сервиса бэкапов {0} от {1}: \n{2}",
                    v_FromServerName,
                    DateTime.Now,
                    v_Text);
                var v_Message = new MailMessage() { Subject = "Ошибка при создании бэкапа базы", Body = v_Body, };
                v_Message.To.Add(v_To);
                // The SMTP host, sender and credentials (defaultCredentials) are not set here, so
                // they must come from the application's configuration file.
                var v_Client = new SmtpClient();
                v_Client.Send(v_Message);
            }
            catch (Exception e)
            {
                // The false argument is passed for error entries.
                PMS_Tools.m_WriteLog("Произошла ошибка при отправке письма: " + e, false);
            }
        }
    }
}
