/*
 * Sends one plain-text SMTP message built from the shared Config and reports the result as a
 * boolean instead of throwing. ExecuteSend runs the steps in order: ValidateConfig returns the
 * first problem as a message, CreateSmtpClient and BuildMailMessage build the transport and
 * message from Config, and ProcessAttachments adds files before the send. Failures are logged
 * through the optional logger and turned into false. ValidateConfig may write SenderMail back into
 * Config, so it must run before BuildMailMessage reads that field.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.IO;
using CoreToolKit.Logging;
using CoreToolKit.Resources;

namespace CoreToolKit.Com.Mail
{
    public sealed partial class MailService
    {
        /// <summary>
        /// Any exception from building, attaching or sending is caught and logged, so callers only
        /// see false; the finally block disposes whatever was created, including the attachments
        /// the message holds.
        /// </summary>
        private bool ExecuteSend(string subject, string content, string? attachmentPaths)
        {
            SmtpClient? smtpClient = null;
            MailMessage? mailMessage = null;

            try
            {
                string? validationError = ValidateConfig();

                if (validationError != null)
                {
                    _logger?.LogEvent(validationError, LogLevel.Warning);
                    return false;
                }

                smtpClient = CreateSmtpClient();
                mailMessage = BuildMailMessage(subject, content);

                // A null or empty path string skips attachments entirely, and an attachment error
                // stops the method before anything is sent.
                if (!string.IsNullOrEmpty(attachmentPaths))
                {
                    var attachmentError = ProcessAttachments(mailMessage, attachmentPaths);

                    if (attachmentError != null)
                    {
                        _logger?.LogEvent(attachmentError, LogLevel.Warning);
                        return false;
                    }
                }

                smtpClient.Send(mailMessage);

                _logger?.LogEvent(ResMailService.InfoEmailSent, LogLevel.Information);

                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogEvent($"{ResMailService.ErrorSendFailure} {ex.Message}", LogLevel.Error);

                return false;
            }
            finally
            {
                mailMessage?.Dispose();
                smtpClient?.Dispose();
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins, returning a localized message;
        /// null means the config passed every check.
        /// </summary>
        private string? ValidateConfig()
        {
            if (string.IsNullOrWhiteSpace(Config.RecipientEmail))
            {
                return ResMailService.ErrorRecipientEmailEmpty;
            }

            if (!IsValidEmail(Config.RecipientEmail))
            {
                return string.Format(
                    ResMailService.ErrorEmailInvalid,
                    Config.RecipientEmail);
            }

            if (string.IsNullOrWhiteSpace(Config.SmtpAccountEmail))
            {
                return ResMailService.ErrorSenderEmailEmpty;
            }

            if (!IsValidEmail(Config.SmtpAccountEmail))
            {
                return string.Format(
                    ResMailService.ErrorEmailInvalid,
                    Config.SmtpAccountEmail);
            }

            // A null or empty SenderMail is filled from SmtpAccountEmail and stored in Config, so
            // later sends keep using that address.
            if (string.IsNullOrEmpty(Config.SenderMail))
            {
                Config.SenderMail = Config.SmtpAccountEmail;
            }

            if (string.IsNullOrWhiteSpace(Config.SenderMail))
            {
                return ResMailService.ErrorSenderEmailEmpty;
            }

            if (!IsValidEmail(Config.SenderMail))
            {
                return string.Format(
                    ResMailService.ErrorEmailInvalid,
                    Config.SenderMail);
            }

            if (string.IsNullOrWhiteSpace(Config.SenderPassword))
            {
                return ResMailService.ErrorPasswordEmpty;
            }

            if (Config.Port <= 0)
            {
                return ResMailService.ErrorPortInvalid;
            }

            if (string.IsNullOrWhiteSpace(Config.Host))
            {
                return ResMailService.ErrorHostEmpty;
            }

            return null;
        }

        /// <summary>
        /// The stored password goes through PasswordDecryptor; if that throws, the raw stored text
        /// is used as the password and only an informational entry is logged. Authentication uses
        /// SmtpAccountEmail, while the From address comes from SenderMail.
        /// </summary>
        private SmtpClient CreateSmtpClient()
        {
            string passwordDecrypted = "";

            try
            {
                passwordDecrypted = PasswordDecryptor(Config.SenderPassword!);
            }
            catch
            {
                passwordDecrypted = Config.SenderPassword!;
                _logger?.LogEvent(ResMailService.ErrorPasswordDecrypt, LogLevel.Information);
            }

            return new SmtpClient
            {
                Host = Config.Host,
                Port = Config.Port,
                EnableSsl = Config.EnableSsl,
                UseDefaultCredentials = false,
                Credentials = new NetworkCredential(Config.SmtpAccountEmail, passwordDecrypted)
            };
        }

        /// <summary>
        /// The body is sent as plain text to the single RecipientEmail address.
        /// </summary>
        private MailMessage BuildMailMessage(
            string subject,
            string content)
        {
            return new MailMessage
            {
                From = new MailAddress(Config.SenderMail!),
                Subject = subject,
                Body = content,
                IsBodyHtml = false,
                To = { Config.RecipientEmail! }
            };
        }

        /// <summary>
        /// Returns a message for the first missing file, or for the first file that pushes the
        /// running total over MaxAttachmentSizeBytes; otherwise returns null.
        /// </summary>
        private string? ProcessAttachments(
            MailMessage message,
            string attachmentPaths)
        {
            // Entries are split on ';' and then trimmed, so " a.txt ; ;b.txt" yields a.txt and
            // b.txt, while the whitespace-only middle entry trims to empty and is skipped.
            var files = attachmentPaths.Split(
                new[] { ';' },
                StringSplitOptions.RemoveEmptyEntries);

            long totalSize = 0;

            foreach (var file in files)
            {
                var path = file.Trim();

                if (string.IsNullOrEmpty(path))
                    continue;

                if (!File.Exists(path))
                {
                    return string.Format(
                        ResMailService.ErrorAttachmentNotFound,
                        path);
                }

                var fileInfo = new FileInfo(path);

                totalSize += fileInfo.Length;

                // The limit applies to the running total: with the default 5242880 bytes, two
                // 3000000-byte files reach 6000000, so the second file is reported. Each file is
                // checked before it is added.
                if (totalSize > Config.MaxAttachmentSizeBytes)
                {
                    return string.Format(
                        ResMailService.ErrorAttachmentTooLarge,
                        path);
                }

                message.Attachments.Add(new Attachment(path));
            }

            return null;
        }
    }
}
