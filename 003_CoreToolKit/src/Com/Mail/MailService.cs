using Newtonsoft.Json;
using System;
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CoreToolKit.IO;
using CoreToolKit.Logging;
using CoreToolKit.Resources;
using CoreToolKit.Utilities;

namespace CoreToolKit.Com.Mail
{
    /// <summary>
    /// Provides event data for a completed mail send operation.
    /// </summary>
    public sealed class MailSentEventArgs : EventArgs
    {
        /// <summary>
        /// Gets a value indicating whether the mail was sent successfully.
        /// </summary>
        public bool Success { get; }

        /// <summary>
        /// Gets the error message when the send operation fails.
        /// </summary>
        public string? ErrorMessage { get; }

        public MailSentEventArgs(bool success, string? errorMessage = null)
        {
            Success = success;
            ErrorMessage = errorMessage;
        }
    }

    /// <summary>
    /// Provides SMTP email sending capabilities using the configured mail settings.
    /// </summary>
    public sealed partial class MailService
    {
        /// <summary>
        /// SMTP reply code for rejected authentication. It is compared as an int against
        /// StatusCode.
        /// </summary>
        private const int SmtpAuthenticationFailedCode = 535;

        private readonly EventLogger? _logger;

        /// <summary>
        /// Sending is raised before validation. Sent is raised after every attempt, whether it
        /// succeeded or failed.
        /// </summary>
        public event EventHandler? Sending;
        public event EventHandler<MailSentEventArgs>? Sent;

        /// <summary>
        /// Gets or sets the configuration file name used by <see cref="SaveConfig"/>.
        /// </summary>
        public string ConfigFileName { get; set; } = "MailServiceConfig";

        /// <summary>
        /// Gets or sets the file name used to store the SMTP password.
        /// </summary>
        public string PasswordFileName { get; set; } = "MailKey.dat";

        /// <summary>
        /// Gets or sets the password encryption method.
        /// </summary>
        public Func<string, string> PasswordEncryptor { get; set; } = Utilities.Encryption.CryptString;

        /// <summary>
        /// Gets or sets the password decryption method.
        /// </summary>
        public Func<string, string> PasswordDecryptor { get; set; } = Utilities.Encryption.DecryptString;

        /// <summary>
        /// Initializes a new instance of the <see cref="MailService"/> class.
        /// </summary>
        /// <param name="config">The mail configuration to use for sending.</param>
        /// <param name="logger">Optional event logger instance.</param>
        public MailService(MailServiceConfig? config = null, EventLogger? logger = null)
        {
            // A null config is replaced with defaults, so Config is never null.
            Config = config ?? new MailServiceConfig();
            _logger = logger;
        }

        /// <summary>
        /// Gets the current mail configuration.
        /// </summary>
        public MailServiceConfig Config { get; }

        /// <summary>
        /// Sends the configured email with the specified subject and content asynchronously.
        /// </summary>
        /// <param name="subject">The email subject.</param>
        /// <param name="content">The email body content.</param>
        /// <param name="attachmentPaths">Semicolon separated file paths to attach.</param>
        /// <returns><see langword="true"/> if the email was sent successfully; otherwise, <see langword="false"/>.</returns>
        public async Task<bool> SendAsync(string subject, string content, string? attachmentPaths = null)
        {
            // Sending fires on the caller's thread, and the SMTP work runs on the thread pool.
            // ExecuteSend catches every exception, so Sent is always raised. It carries only a
            // generic message; the detail goes to the log.
            Sending?.Invoke(this, EventArgs.Empty);
            var success = await Task.Run(() => ExecuteSend(subject, content, attachmentPaths));

            Sent?.Invoke(
                this,
                new MailSentEventArgs(
                    success,
                    success ? null : ResMailService.ErrorSendFailure));

            return success;
        }

        /// <summary>
        /// Sends the configured email with the specified subject and content.
        /// </summary>
        /// <param name="subject">The email subject.</param>
        /// <param name="content">The email body content.</param>
        /// <param name="attachmentPaths">Semicolon separated file paths to attach.</param>
        /// <returns><see langword="true"/> if the email was sent successfully; otherwise, <see langword="false"/>.</returns>
        public bool Send(string subject, string content, string? attachmentPaths = null)
        {
            // Blocks the caller for the whole SMTP exchange. The events are raised on the calling
            // thread.
            Sending?.Invoke(this, EventArgs.Empty);
            var success = ExecuteSend(subject, content, attachmentPaths);

            Sent?.Invoke(
                this,
                new MailSentEventArgs(
                    success,
                    success ? null : ResMailService.ErrorSendFailure));

            return success;
        }

        /// <summary>
        /// Saves the current mail configuration to the provided directory.
        /// </summary>
        /// <param name="directoryPath">The target directory path.</param>
        public void SaveConfig(string directoryPath)
        {
            // Every failure here is logged and swallowed, so callers cannot tell from the call
            // itself whether the save worked.
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                var configPath = Path.Combine(directoryPath, ConfigFileName);

                // SenderPassword is marked JsonIgnore, so the JSON file never contains it. It is
                // written to its own file below.
                Serializer.SerializeJson(Config, configPath);

                if (!string.IsNullOrEmpty(Config.SenderPassword))
                {
                    // Config is expected to hold the encrypted form. It is decrypted and encrypted
                    // again before writing. If the decryptor throws, the catch below logs it after
                    // the JSON file has already been written.
                    var encryptedPassword = PasswordEncryptor(PasswordDecryptor(Config.SenderPassword));
                    var passwordPath = Path.Combine(directoryPath, PasswordFileName);
                    File.WriteAllText(passwordPath, encryptedPassword);
                    // After saving, Config holds the freshly encrypted value. CreateSmtpClient
                    // decrypts it again when sending.
                    Config.SenderPassword = encryptedPassword;
                }

                _logger?.LogEvent(string.Format(ResMailService.InfoConfigSaved, directoryPath), LogLevel.Information);
            }
            catch (Exception ex)
            {
                _logger?.LogEvent($"{ResMailService.ErrorConfigDirectoryInvalid} {ex.Message}", LogLevel.Error);
            }
        }

        /// <summary>
        /// Creates a <see cref="MailService"/> instance from an existing configuration file.
        /// </summary>
        /// <param name="directoryPath">The directory containing the configuration file.</param>
        /// <param name="fileNameWithoutExtension">The configuration file name without extension.</param>
        /// <param name="passwordFileName">The file name used to store the encrypted password.</param>
        /// <param name="logger">Optional event logger instance.</param>
        /// <param name="passwordDecryptor">Password decryption method.</param>
        /// <param name="passwordEncryptor">Password encryption method.</param>
        /// <returns>
        /// A configured <see cref="MailService"/> instance, or <see langword="null"/> when loading fails.
        /// </returns>
        public static MailService? FromConfig(
            string directoryPath,
            string fileNameWithoutExtension = "MailServiceConfig",
            string passwordFileName = "MailKey.dat",
            EventLogger? logger = null,
            Func<string, string>? passwordDecryptor = null,
            Func<string, string>? passwordEncryptor = null)
        {
            // These defaults are the same as the instance property defaults, so saving and loading
            // pair up unless the caller overrides them.
            passwordDecryptor ??= Utilities.Encryption.DecryptString;
            passwordEncryptor ??= Utilities.Encryption.CryptString;

            try
            {
                var configPath = Path.Combine(directoryPath, fileNameWithoutExtension);
                // The file is read at the path exactly as given, with no extension added.
                var config = Serializer.DeserializeJsonFromFile<MailServiceConfig>(configPath);

                if (config == null)
                {
                    logger?.LogEvent(
                        ResMailService.ErrorConfigLoadFailure,
                        LogLevel.Error);

                    return null;
                }

                var passwordPath = Path.Combine(directoryPath, passwordFileName);

                // The password file is optional. If it is missing or blank, SenderPassword stays
                // null, and ValidateConfig then refuses to send. Trim drops trailing newlines
                // added by editors.
                if (File.Exists(passwordPath))
                {
                    var savedPassword = File.ReadAllText(passwordPath).Trim();

                    if (!string.IsNullOrEmpty(savedPassword))
                    {
                        config.SenderPassword = savedPassword;
                    }
                }

                logger?.LogEvent(
                    string.Format(ResMailService.InfoConfigLoaded, directoryPath),
                    LogLevel.Information);

                // The encryptor and decryptor are assigned after construction. The constructor
                // does not use them.
                return new MailService(config, logger)
                {
                    PasswordEncryptor = passwordEncryptor,
                    PasswordDecryptor = passwordDecryptor
                };
            }
            catch (Exception ex)
            {
                logger?.LogEvent(
                    $"{ResMailService.ErrorConfigLoadFailure} {ex.Message}",
                    LogLevel.Error);

                return null;
            }
        }

        /// <summary>
        /// The domain part is converted to its ASCII (punycode) form first, so non-ASCII domains
        /// pass the shape check. GetAscii throws ArgumentException on invalid labels, which gives
        /// false. Both regex calls have timeouts to bound the time spent on long input.
        /// </summary>
        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            try
            {
                email = Regex.Replace(
                    email,
                    @"(@)(.+)$",
                    match =>
                    {
                        var idnMapping = new IdnMapping();
                        var ascii = idnMapping.GetAscii(match.Groups[2].Value);
                        return match.Groups[1].Value + ascii;
                    },
                    RegexOptions.None,
                    TimeSpan.FromMilliseconds(200));
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }

            try
            {
                return Regex.IsMatch(
                    email,
                    @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
                    RegexOptions.IgnoreCase,
                    TimeSpan.FromMilliseconds(250));
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends no attachments. timeoutMilliseconds must be at least 1.
        /// </summary>
        public async Task<MailSendResult> SendDetailedAsync(
            string subject,
            string content,
            int timeoutMilliseconds,
            System.Threading.CancellationToken token = default)
        {
            if (timeoutMilliseconds < 1)
                throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds));

            // A token that is already cancelled throws here, before any event is raised.
            token.ThrowIfCancellationRequested();

            Sending?.Invoke(this, EventArgs.Empty);
            MailSendResult result;

            try
            {
                // ValidateConfig may also fill SenderMail from SmtpAccountEmail. Its message is
                // logged nowhere on this path; only the code is returned.
                if (ValidateConfig() != null)
                {
                    result = new MailSendResult(MailSendOutcome.Rejected, "ConfigurationInvalid");
                }
                else
                {
                    using var client = CreateSmtpClient();

                    using var message = BuildMailMessage(subject, content);

                    // One token covers both the caller's cancellation and the timeout.
                    using var deadline = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token);

                    deadline.CancelAfter(timeoutMilliseconds);

                    var sendTask = client.SendMailAsync(message);

                    // Registered after the send starts, because SendAsyncCancel only affects a
                    // send in progress. If the deadline has already passed, Register runs the
                    // callback at once.
                    using var registration = deadline.Token.Register(client.SendAsyncCancel);

                    await sendTask.ConfigureAwait(false);

                    // "Accepted" means the SMTP server took the message, not that it was
                    // delivered.
                    result = new MailSendResult(MailSendOutcome.Accepted, "TransportAccepted");
                }
            }
            catch (OperationCanceledException)
            {
                // The caller's token tells a cancellation apart from a timeout. The outcome is
                // Unknown because the server may already have accepted the message.
                result = new MailSendResult(
                    MailSendOutcome.Unknown,
                    token.IsCancellationRequested ? "Cancelled" : "Timeout");
            }
            catch (SmtpFailedRecipientException)
            {
                result = new MailSendResult(MailSendOutcome.Rejected, "RecipientRejected");
            }
            catch (AuthenticationException)
            {
                result = new MailSendResult(MailSendOutcome.Rejected, "TlsFailure");
            }
            catch (SmtpException exception)
            {
                // Code 535 or a demand for STARTTLS is treated as a definite authentication
                // rejection. Any other SMTP error leaves the delivery state Unknown.
                var authentication =
                    (int)exception.StatusCode == SmtpAuthenticationFailedCode ||
                    exception.StatusCode == SmtpStatusCode.MustIssueStartTlsFirst;

                result = new MailSendResult(
                    authentication ? MailSendOutcome.Rejected : MailSendOutcome.Unknown,
                    authentication ? "AuthenticationFailed" : "TransportUnknown");
            }
            catch (Exception exception) when (
                exception is ArgumentException ||
                exception is InvalidOperationException ||
                exception is CryptographicException)
            {
                // These exceptions come from building addresses, credentials or decrypting, so
                // nothing reached the server.
                result = new MailSendResult(
                    MailSendOutcome.Rejected,
                    "ConfigurationInvalid");
            }

            // For failures, the event's ErrorMessage is the result code, not a localized resource
            // string.
            Sent?.Invoke(
                this,
                new MailSentEventArgs(
                    result.Outcome == MailSendOutcome.Accepted,
                    result.Outcome == MailSendOutcome.Accepted ? null : result.Code));

            return result;
        }
    }

    /// <summary>
    /// Defaults: port 587 with SSL on. The attachment limit is 5 × 1024 × 1024 = 5242880 bytes in
    /// total.
    /// </summary>
    public sealed class MailServiceConfig
    {
        /// <summary>
        /// Gets or sets the sender email used as the From address.
        /// </summary>
        public string? SenderMail { get; set; }

        /// <summary>
        /// Gets or sets the SMTP account email used for authentication.
        /// </summary>
        public string? SmtpAccountEmail { get; set; }

        /// <summary>
        /// Gets or sets the sender account password which is not serialized.
        /// </summary>
        [JsonIgnore]
        public string? SenderPassword { get; set; }

        /// <summary>
        /// Gets or sets the recipient email address.
        /// </summary>
        public string? RecipientEmail { get; set; }

        /// <summary>
        /// Gets or sets the SMTP host.
        /// </summary>
        public string Host { get; set; } = "smtp.gmail.com";

        /// <summary>
        /// Gets or sets the SMTP port.
        /// </summary>
        public int Port { get; set; } = 587;

        /// <summary>
        /// Gets or sets a value indicating whether SSL is enabled.
        /// </summary>
        public bool EnableSsl { get; set; } = true;

        /// <summary>
        /// Gets or sets the maximum total attachment size in bytes.
        /// </summary>
        public int MaxAttachmentSizeBytes { get; set; } = 5242880;
    }

    /// <summary>
    /// Immutable. Code is a fixed symbolic string such as "Timeout" or "TransportAccepted".
    /// </summary>
    public sealed class MailSendResult
    {
        public MailSendResult(
            MailSendOutcome outcome,
            string code)
        {
            Outcome = outcome;
            Code = code;
        }

        public MailSendOutcome Outcome { get; }

        public string Code { get; }
    }
}
