/*
 * Checks the launcher over HTTP on port 4747. A script query reaches the automation tool, whose
 * args.log records the line it was called with. Extract scripts answer with what the tool
 * produced, a POST gives 404, a missing tool gives 500, and some scripts mail a notice.
 * ProgramTests starts a fresh launcher before each test, inside the shared Host fixture.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

[Collection("Programs")]
public class LauncherTests : ProgramTests
{
    const string Url = "http://localhost:4747/?script=";

    /// <summary>
    /// An empty directory starts the launcher in the root of the stubs copy.
    /// </summary>
    public LauncherTests(Host host) : base(host, "src/bin/Debug/net10.0/Launcher.dll", "", "Webshop Controller opened!") { }

    [Fact]
    public async Task ScriptGoesToTheAutomationTool()
    {
        Assert.Equal("default", await Host.Http.GetStringAsync(Url + "%20-update%20prices"));
        Assert.Equal("Automation.exe%20-update%20prices\n", File.ReadAllText(host.Root + "/webshop_automation_1.0/Automation/args.log"));
        // RawGet returns status line and headers before the body, hence EndsWith rather than
        // Equal.
        Assert.EndsWith("default", Host.RawGet(4747, "/?script=%20-update%20\"spring\""));
        Assert.Equal("Automation.exe%20-update%20\"spring\"\n", File.ReadAllText(host.Root + "/webshop_automation_1.0/Automation/args.log"));
    }

    [Fact]
    public async Task ExtractAnswersWhatTheToolExtracted()
    {
        Assert.Equal("Automation.exe%20-extract%20https://shop.example/item/7", await Host.Http.GetStringAsync(Url + "%20-extract%20https://shop.example/item/7"));
    }

    [Fact]
    public async Task PostIsNotFound()
    {
        var response = await Host.Http.PostAsync(Url, new StringContent("x"));
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task FailureIsAnswered()
    {
        // StatusWithout moves the executable back in its finally block, so later tests still find
        // it.
        Assert.Equal(HttpStatusCode.InternalServerError, await StatusWithout("/webshop_automation_1.0/Automation/Automation.exe", Url + "%20-update"));
    }

    [Theory]
    [InlineData("get-info", "Webshop sitemap empty", "\"Webshop Assistant\" <assistant@example.com>")]
    [InlineData("check-item", "Webshop item check is done", "\"C. Item (Webshop Assistant)\" <assistant@example.com>")]
    public async Task NoticeIsMailedToTheSender(string script, string subject, string from)
    {
        Assert.Equal("default", await Host.Http.GetStringAsync(Url + "%20-" + script));
        // Mail polls the SMTP output for about five seconds and gives an empty string on no match,
        // which fails both Contains checks.
        string mail = host.Mail(subject);
        Assert.Contains("From: " + from, mail);
        Assert.Contains("To: assistant@example.com", mail);
    }
}
