/*
 * Runs a local HTTP listener that turns each GET request path into command-line arguments, runs an
 * executable found relative to a database folder, waits for it, and answers "Request received".
 * Main first runs an update check through the extension store API and exits with code 1 when it
 * reports true, cancelling the background request loop through the shared token source. When the
 * arguments contain -createoffer or -createinvoice, an HTML notification is mailed using SMTP
 * settings read through the extension API. Requests that are not GET get a 404, and a faulted
 * handler started from Main leads to a 500.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using nFExtensionAPI;

namespace WebshopAutomate
{
    class Program
    {
        /// <summary>
        /// Shared by Main and ProcessRequestsAsync, and cancelled only when the update check
        /// returns true, which makes the loop in ProcessRequestsAsync stop at its next condition
        /// check.
        /// </summary>
        static readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Errors are caught and written to the console, not rethrown, so a failed send never
        /// faults the request that asked for it. The sender address also serves as the SMTP user
        /// name.
        /// </summary>
        public static async Task SendEmailAsync(string toEmail, string fromEmail, string smtpServer, string password, string subject, string body, string replyTo = "noreply@example.com")
        {
            try
            {
                using MailMessage mail = new MailMessage();
                using SmtpClient smtpClient = new SmtpClient(smtpServer);

                mail.From = new MailAddress(fromEmail);
                mail.To.Add(toEmail);
                mail.IsBodyHtml = true;
                mail.ReplyToList.Add(new MailAddress(replyTo));
                mail.Subject = subject;
                mail.Body = body;

                smtpClient.EnableSsl = true;
                smtpClient.Credentials = new NetworkCredential(fromEmail, password);
                
                await smtpClient.SendMailAsync(mail);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error sending email: " + ex.Message + "\n\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Writes only the names of the entries, all files first and then all folders, without
        /// recursing. Any exception, such as a missing directory, is printed rather than thrown.
        /// </summary>
        static void PrintFilesAndFolders(string directoryPath)
        {
            try
            {
                string[] files = Directory.GetFiles(directoryPath);
                string[] folders = Directory.GetDirectories(directoryPath);

                Console.WriteLine("Files:");
                foreach (string file in files)
                {
                    Console.WriteLine(Path.GetFileName(file));
                }

                Console.WriteLine("\nFolders:");
                foreach (string folder in folders)
                {
                    Console.WriteLine(Path.GetFileName(folder));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
            }
        }

        static async Task Main(string[] args)
        {
            Console.Title = "WebshopAutomate";
            string prefix = "http://localhost:8080/";
            HttpListener listener = new HttpListener();

            try
            {
                // Started before the update check and before the listener is started; its loop
                // runs only while the token is not cancelled and the listener is listening.
                var wrapperTask = ProcessRequestsAsync(listener, cancellationTokenSource.Token);

                ExtensionStoreAPI API = new ExtensionStoreAPI("YOUR_EXTENSION_STORE_KEY", "http://203.0.113.10:30047/");
                if (API.CheckForUpdate("https://github.com/ralsara/WebshopConnector/archive/refs/heads/main.zip", "WebshopConnector-main", true))
                {
                    // Cancels the token and awaits the loop so it is finished before the process
                    // exits with code 1.
                    cancellationTokenSource.Cancel();
                    await wrapperTask;
                    Environment.Exit(1);
                }

                listener.Prefixes.Add(prefix);
                listener.Start();
                Console.WriteLine("Listening for requests...");

                while (true)
                {
                    var context = await listener.GetContextAsync();
                    // The handler is not awaited, so each request runs while the loop waits for
                    // the next one. A continuation runs only if that handler faults, and it passes
                    // the task's AggregateException to SendServerError.
                    ProcessRequestAsync(context).ContinueWith(task => SendServerError(context, task.Exception), TaskContinuationOptions.OnlyOnFaulted);
                }
            }
            finally
            {
                listener.Close();
            }
        }

        /// <summary>
        /// The handler task is not awaited here, and a fault in it is not turned into a 500 the way
        /// Main's loop does.
        /// </summary>
        static async Task ProcessRequestsAsync(HttpListener listener, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested && listener.IsListening)
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    ProcessRequestAsync(context);
                }
                catch (HttpListenerException ex) when (ex.ErrorCode == 995)
                {
                    // The listener was closed, exit the loop
                    break;
                }
            }
        }

        /// <summary>
        /// A new extension API object is made per request; the database folder path it reports
        /// serves as the base for finding the executable and its working directory.
        /// </summary>
        static async Task ProcessRequestAsync(HttpListenerContext context)
        {
            ExtensionAPI API = new ExtensionAPI("../../../DB/");

            string requestUrl = context.Request.RawUrl;
            string httpMethod = context.Request.HttpMethod;

            if (httpMethod == "GET")
            {
                // Replace "%7B" with "{" and "%7D" with "}"
                string command = requestUrl.Replace("%7B", "{");
                command = command.Replace("%7D", "}");

                command = command.Replace("%20", " ");
                command = command.Replace("/", "");
                // For example, RawUrl "/createinvoice%20{42}" becomes "\"\" -createinvoice {42}".
                // Splitting on spaces and skipping the first token leaves "-createinvoice" and
                // "{42}", which follow the empty first argument.
                command = "\"\" -" + command;

                // Open nFinance.exe with the generated command
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = Path.Combine(Environment.CurrentDirectory, API.GetDatabaseFolderPath() + "../nFinance.exe");
                Console.WriteLine(startInfo.FileName + " " + command);
                startInfo.WorkingDirectory = Path.Combine(Environment.CurrentDirectory, API.GetDatabaseFolderPath() + "../");
                startInfo.ArgumentList.Add("");
                foreach (string argument in command.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1))
                {
                    startInfo.ArgumentList.Add(argument);
                }
                startInfo.CreateNoWindow = true;

                using Process process = new Process();
                process.StartInfo = startInfo;
                process.Start();
                // WaitForExit blocks the thread until the process ends; the 2.5 second delay
                // follows, so any email is sent only after both.
                process.WaitForExit();
                await Task.Delay(2500);
                if (command.Contains("-createoffer"))
                {
                    // Html Form with the <h2 style="color: #0046be;"> as the heading color
                    string htmlForm = @"<html>
<body>
    <div style='font-family: Arial, sans-serif;'>
        <h2 style='color: #0046be;'>WebshopAutomate Notification - New Offer</h2>
        <p>Hello!</p>
        <p>We are pleased to inform you that a new offer has been sent out from your company.</p>
        <p>Please take a moment to review the details of the offer in nFinance and be prepared for any potential customer responses.</p>
        <br>
        <p>Best regards,</p>
        <p>Your WebshopAutomate - Team</p>
    </div>
</body>
</html>";
                    // Recipient and sender are both the SMTP_USER setting, and the settings are
                    // fetched again for each of the four values.
                    await SendEmailAsync(API.FetchData(API.GetUserSettings(), "SMTP_USER"), API.FetchData(API.GetUserSettings(), "SMTP_USER"), API.FetchData(API.GetUserSettings(), "SMTP_SERVER"), API.FetchData(API.GetUserSettings(), "SMTP_PASSWORD"), "WebshopAutomate Notification - New Offer", htmlForm, "noreply@example.com");
                }
                if (command.Contains("-createinvoice"))
                {
                    // Html Form with the <h2 style="color: #0046be;"> as the heading color
                    string htmlForm = @"<html>
<body>
    <div style='font-family: Arial, sans-serif;'>
        <h2 style='color: #0046be;'>WebshopAutomate Notification - New Purchase</h2>
        <p>Hello!</p>
        <p>We are pleased to inform you that a new invoice has been sent out from your company.</p>
        <p>Please take a moment to review the details of the invoice in nFinance and ensure timely processing.</p>
        <br>
        <p>Best regards,</p>
        <p>Your WebshopAutomate - Team</p>
    </div>
</body>
</html>";
                    // Same settings lookup as the offer branch. A command containing both flags
                    // sends both emails, offer first.
                    await SendEmailAsync(API.FetchData(API.GetUserSettings(), "SMTP_USER"), API.FetchData(API.GetUserSettings(), "SMTP_USER"), API.FetchData(API.GetUserSettings(), "SMTP_SERVER"), API.FetchData(API.GetUserSettings(), "SMTP_PASSWORD"), "WebshopAutomate Notification - New Purchase", htmlForm, "noreply@example.com");
                }

                // Get exit code
                int exitCode = process.ExitCode;
                Console.WriteLine("Process exited with code: " + exitCode);

                string response = "Request received";
                byte[] buffer = Encoding.UTF8.GetBytes(response);
                context.Response.StatusCode = (int)HttpStatusCode.OK;
                // HttpListener needs the content length before the body is written.
                context.Response.ContentLength64 = buffer.Length;
                await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
            }
            else
            {
                SendNotFound(context);
            }

            // Closing the output stream ends the response for the GET branch.
            context.Response.OutputStream.Close();
        }

        static void SendNotFound(HttpListenerContext context)
        {
            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            context.Response.Close();
        }

        static void SendServerError(HttpListenerContext context, Exception ex)
        {
            // ex is the AggregateException from the faulted task, so InnerException holds the
            // handler's first exception.
            Console.WriteLine("Error processing request: " + ex.InnerException.Message);
            context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            context.Response.Close();
        }
    }
}
