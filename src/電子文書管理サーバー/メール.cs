/*
 * Sends a plain-text mail through SMTP port 25 on the mail server named in the settings. Returns
 * true after sending and false when the send raises SmtpException; any other exception, such as
 * one from an invalid address, reaches the caller.
 */
using System.Collections.Generic;
using System.Net.Mail;

namespace 電子文書管理サーバー
{
    public class メール
    {
        public メール()
        {

        }

        public static bool send(List<string> tos, string subject, string body)
        {
            try
            {
                string メールサーバFQDN = 電子文書管理サーバー.Properties.Settings.Default.メールサーバ;
                MailMessage msg = new MailMessage();

               
                msg.From = new MailAddress("alert@mailhost.example");
                foreach (string to in tos)
                {
                    msg.To.Add(new MailAddress(to));
                }

                msg.Subject = subject;
                msg.Body = body;

                SmtpClient sc = new SmtpClient(メールサーバFQDN, 25);
                sc.Send(msg);
                return true;
            }
            catch(SmtpException)
            {

                return false;
            }

        }
    }
}
