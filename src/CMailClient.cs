using System;
using System.Net.Mail;

/*
 * SMTP класс для посылки почты. Методика такая: создается объект класса и вызывается метод SendMail.
 * Метод синхронный: возвращает управление после отправки письма.
 */
namespace PayrollMailClient
{
    /// <summary>
    /// Sends one message with one attachment per call; the call blocks until the server accepts the
    /// message or an error is raised.
    /// </summary>
    class CMailClient
    {
        //Класс для посылки почты. Теперь просто добавляем аттач, можно большого размера.
        //SMTPHost - адрес smtp сервера, напрмер smtp.mail.ru
        //SMTPport - порт smtp-сервера
        //Sender - адрес отправителя
        //Recepient - адрес получателя
        //Subject - заголовок письма.
        //Body - текст письма.
        //AttachmentFullPath - Используется стандартный класс _Attachment_. Приаттачит файл.
        //User - идентификатор пользователя, обычно логин на почтовой машине.
        //Password - пароль для доступа к почтовой машине.
        //UseSSL - True включает шифрование, по умолчанию шифрование отключено
        //Silent - True: при ошибке вернуть false вместо исключения
        public bool SendMail(String SMTPHost, int SMTPPort, string Sender, string Recepient, String Subject, String Body, string AttachmentFullPath,
                             String User = "", String Password = "", bool UseSSL = false, bool Silent = false)
        {
            try
            {
                using (MailMessage msg = new MailMessage(new MailAddress(Sender), new MailAddress(Recepient))
                                                        {
                                                            Subject = Subject,
                                                            Body = Body
                                                        }
                      )
                {
                    // Attachment opens the file here, so a missing or locked file fails before any
                    // connection is made; disposing msg releases the file.
                    msg.Attachments.Add(new Attachment(AttachmentFullPath));

                    using SmtpClient client = new SmtpClient(SMTPHost, SMTPPort);

                    //Если включено шифрование, тогда...
                    if (UseSSL) client.EnableSsl = true;

                    //Добавляет учетные данные пользователя.
                    if (User != "" && Password != "")
                    {
                        // Credentials are set only when both User and Password are non-empty; with
                        // either one empty the client keeps its default credential settings.
                        client.UseDefaultCredentials = false;
                        client.Credentials = new System.Net.NetworkCredential(User, Password);
                    }

                    //Ну и собственно посылка...
                    client.Send(msg);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Rethrowing with "throw ex" resets the stack trace to this line. With Silent true
                // every failure, including bad addresses and file errors, becomes false.
                if (!Silent) throw ex;
                return false;
            }
        }
    }
}
