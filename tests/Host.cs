using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[CollectionDefinition("Programs")]
public class ProgramsCollection : ICollectionFixture<Host> { }

// A copy of stubs/ with the mail server running as the README starts it; each program starts in it as the README says.
public class Host : IDisposable
{
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));
    public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    public readonly string Root = Directory.CreateTempSubdirectory().FullName;
    readonly StringBuilder mails = new StringBuilder();
    readonly Process smtp;

    public Host()
    {
        Start("cp", "-a " + Repo + "stubs/. " + Root, Root).WaitForExit();
        Directory.CreateDirectory(Root + "/extensions/WebshopAutomate/app");
        Start("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -addext subjectAltName=DNS:localhost -keyout key.pem -out cert.pem -days 1", Root).WaitForExit();
        smtp = Start("aiosmtpd", "-n -l localhost:25 --tlscert cert.pem --tlskey key.pem", Root);
        smtp.OutputDataReceived += (sender, line) => { lock (mails) mails.AppendLine(line.Data); };
        smtp.BeginOutputReadLine();
    }

    Process Start(string fileName, string arguments, string directory)
    {
        var info = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        info.Environment["SSL_CERT_FILE"] = Root + "/cert.pem";
        info.Environment["PYTHONUNBUFFERED"] = "1";
        return Process.Start(info);
    }

    // Sends the request line as written, quotes included, as curl does; HttpClient would escape them.
    public static string RawGet(int port, string target)
    {
        using var client = new TcpClient("localhost", port);
        using var stream = client.GetStream();
        stream.Write(Encoding.ASCII.GetBytes("GET " + target + " HTTP/1.0\r\nHost: localhost\r\n\r\n"));
        return new StreamReader(stream).ReadToEnd();
    }

    public Process Launch(string dll, string directory, string ready)
    {
        Process program = Start("dotnet", Repo + dll, Root + directory);
        while (!program.StandardOutput.ReadLine().Contains(ready)) { }
        return program;
    }

    public string Mail(string subject)
    {
        for (int tries = 0; tries < 50; tries++, Thread.Sleep(100))
        {
            lock (mails)
            {
                foreach (string mail in mails.ToString().Split("MESSAGE FOLLOWS"))
                {
                    if (mail.Contains("Subject: " + subject)) return mail;
                }
            }
        }
        return "";
    }

    public void Dispose()
    {
        smtp.Kill();
        Directory.Delete(Root, true);
    }
}

// Starts one program in the copy of stubs/ before each test and stops it after.
public abstract class ProgramTests : IDisposable
{
    protected readonly Host host;
    readonly Process program;

    protected ProgramTests(Host host, string dll, string directory, string ready)
    {
        this.host = host;
        program = host.Launch(dll, directory, ready);
    }

    // Asks for the url while the file is moved away, as when the tool or host program can't be started.
    protected async Task<HttpStatusCode> StatusWithout(string file, string url)
    {
        File.Move(host.Root + file, host.Root + file + ".off");
        try
        {
            return (await Host.Http.GetAsync(url)).StatusCode;
        }
        finally
        {
            File.Move(host.Root + file + ".off", host.Root + file);
        }
    }

    public void Dispose()
    {
        program.Kill();
        program.WaitForExit();
    }
}
