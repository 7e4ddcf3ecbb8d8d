/*
 * Runs a local HTTP endpoint that turns each GET request's query text into one argument for an
 * Automation executable, waits for it to finish and replies with text. Main blocks on MainAsync,
 * which accepts connections forever and starts HandleRequestAsync for each one without awaiting
 * it, so requests can overlap. After the process exits, certain flags in the argument decide
 * whether output.txt is read back or a notification email is sent through SendEmailAsync using
 * SMTP values from the user settings. Any other HTTP method gets a 404, and a faulted handler gets
 * a 500.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Diagnostics;
using nFExtensionAPI;
using System.Text;
using System.Net.Mail;

class Launcher
{
    /// <summary>
    /// Blocking on the async loop keeps the console process alive, since MainAsync never returns on
    /// its own.
    /// </summary>
    static void Main(string[] args)
    {
        MainAsync(args).GetAwaiter().GetResult();
    }

    static async Task MainAsync(string[] args)
    {
        Console.Title = "WebshopAutomate";
        // HttpListener prefixes must end in a slash.
        string prefix = "http://localhost:4747/";

        //Update Service
        ExtensionStoreAPI extensionAPI = new ExtensionStoreAPI("Automation 1.0", "evraRel");

        extensionAPI.CheckForUpdate("webshop_automation_1.0", "0", true);

        using (HttpListener listener = new HttpListener())
        {
            listener.Prefixes.Add(prefix);

            listener.Start();
            Console.WriteLine("Webshop Controller opened!");
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                // The continuation runs only when the handler throws. Successful requests are left
                // to finish on their own while the loop goes back to accepting the next
                // connection.
                HandleRequestAsync(context).ContinueWith(task => SendResponse500(context, task.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }
        }
    }

    static async Task HandleRequestAsync(HttpListenerContext context)
    {
        ExtensionAPI extAPI = new ExtensionAPI("webshop_automation_1.0");
        string url = context.Request.RawUrl;
        string httpMethod = context.Request.HttpMethod;

        if (httpMethod == "GET")
        {
            // Remove "/?" from the URL
            string commandsFormated = url.Replace("/?", "");
            // Example: the raw URL "/?script=-extract" becomes "-extract" after these two
            // replacements.
            commandsFormated = commandsFormated.Replace("script=", "");
            commandsFormated = commandsFormated.Replace("\\u0026", "&");
            commandsFormated = commandsFormated.Replace("\\\"", "");

            // Add the desired exe path
            commandsFormated = "Automation.exe" + commandsFormated;

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = Path.Combine(Environment.CurrentDirectory, extAPI.GetDatabaseFolderPath() + "/Automation/Automation.exe"); // Path to the executable
            Console.WriteLine(startInfo.FileName + "||" + commandsFormated);
            startInfo.WorkingDirectory = Path.Combine(Environment.CurrentDirectory, extAPI.GetDatabaseFolderPath() + "/Automation"); // Path to the working directory
            // ArgumentList passes the whole string as a single argument, quoting it as needed,
            // rather than splitting it on spaces.
            startInfo.ArgumentList.Add(commandsFormated);
            startInfo.CreateNoWindow = true;

            using Process process = new Process();
            process.StartInfo = startInfo;
            process.Start();
            // The request waits here until the executable exits, and then waits a further 2.5
            // seconds before any output file is read.
            process.WaitForExit();

            string response = "default";

            //wait 2.5 seconds
            await Task.Delay(2500);

            // The flags are checked separately, so an argument holding several of them triggers
            // each matching action in turn.
            if (commandsFormated.Contains("-extract"))
            {
                response = File.ReadAllText(extAPI.GetDatabaseFolderPath() + "/Automation/output.txt");
                response = extAPI.FetchData(response, "Automation_extract");
            }

            if (commandsFormated.Contains("-get-info"))
            {
                // The SMTP settings are read again for each value. This message goes out whenever
                // the flag is present, whatever the process produced.
                await SendEmailAsync(extAPI.FetchData(extAPI.GetUserSettings(), "SMTP_Password"), extAPI.FetchData(extAPI.GetUserSettings(), "SMTP_Server"), extAPI.FetchData(extAPI.GetUserSettings(), "SMTP_Username"), extAPI.FetchData(extAPI.GetUserSettings(), "SMTP_Sender_Email"), "Webshop Assistant", "Webshop sitemap empty", "Sitemap retrieved is empty, please try again. Make sure the webshop is online.");
            }

            if (commandsFormated.Contains("-check-item"))
            {
                await SendEmailAsync(extAPI.FetchData(extAPI.GetUserSettings(), "SMTP_Password"), extAPI.FetchData(extAPI.GetUserSettings(), "SMTP_Server"), extAPI.FetchData(extAPI.GetUserSettings(), "SMTP_Username"), extAPI.FetchData(extAPI.GetUserSettings(), "SMTP_Sender_Email"), "C. Item (Webshop Assistant)", "Webshop item check is done", "The automation item check has been executed without errors." +
                "<br/><br/>Note: The Webshop Assistant only checks the last 50 items in the store.");
            }

            Console.WriteLine("[EXIT CODE] " + process.ExitCode);

            // ContentLength64 must count UTF-8 bytes, not characters. For example, "é" is one
            // character but two bytes.
            byte[] buffer = Encoding.UTF8.GetBytes(response);


            context.Response.StatusCode = 200;
            context.Response.ContentLength64 = buffer.Length;
            await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
        }
        else
        {
            SendResponse404(context);
        }

        context.Response.OutputStream.Close();
    }

    static void SendResponse404(HttpListenerContext context)
    {
        context.Response.StatusCode = 404;
        context.Response.Close();
    }

    static void SendResponse500(HttpListenerContext context, Exception ex)
    {
        // task.Exception is an AggregateException, so InnerException holds the handler's first
        // thrown exception.
        Console.WriteLine("[Request Exception]:" + ex.InnerException.Message);
        context.Response.StatusCode = 500;
        context.Response.Close();
    }

    /// <summary>
    /// Failures are caught and logged here, so a mail error never faults the request task or turns
    /// the reply into a 500.
    /// </summary>
    public static async Task SendEmailAsync(string password, string smtpHost, string username, string sender, string senderName, string subject, string body, string replyTo = "noreply@example.com")
    {
        try
        {
            using var mailMessage = new MailMessage();
            using var smtpClient = new SmtpClient(smtpHost);
            mailMessage.From = new MailAddress(sender, senderName);
            // The message is addressed to the sender address itself, so the notification lands in
            // the configured account's own mailbox.
            mailMessage.To.Add(sender);
            mailMessage.IsBodyHtml = true;
            mailMessage.ReplyToList.Add(new MailAddress(replyTo));
            mailMessage.Subject = subject;
            mailMessage.Body = body;
            smtpClient.EnableSsl = true;
            smtpClient.Credentials = new NetworkCredential(username, password);
            await smtpClient.SendMailAsync(mailMessage);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Mail Exception]:" + ex.Message + " - " + ex.StackTrace);
        }
    }
}
