/*
 * Checks the WebshopAutomate server on port 8080, which runs in extensions/WebshopAutomate/app. A
 * command path is passed to the host program, whose nFinance.log records the arguments, and the
 * owner gets a notice by mail. A missing host program gives 500, and a POST gives 404.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

[Collection("Programs")]
public class WebshopAutomateTests : ProgramTests
{
    const string Url = "http://localhost:8080/";

    public WebshopAutomateTests(Host host) : base(host, "src/WebshopAutomate/bin/Debug/net10.0/WebshopAutomate.dll", "/extensions/WebshopAutomate/app", "Listening for requests...") { }

    [Theory]
    [InlineData("createoffer%20%7B%22customer%22:%2242%22%7D", "\n-createoffer\n{%22customer%22:%2242%22}\n", "WebshopAutomate Notification - New Offer")]
    [InlineData("createinvoice%20%7B\"order\":\"7\"%7D", "\n-createinvoice\n{\"order\":\"7\"}\n", "WebshopAutomate Notification - New Purchase")]
    public void CommandGoesToTheHostAndNoticeIsMailed(string command, string arguments, string subject)
    {
        // The raw reply includes headers, so only its end is compared.
        Assert.EndsWith("Request received", Host.RawGet(8080, "/" + command));
        Assert.Equal(arguments, File.ReadAllText(host.Root + "/nFinance.log"));
        Assert.Contains("To: owner@example.com", host.Mail(subject));
    }

    [Fact]
    public async Task FailureIsAnswered()
    {
        Assert.Equal(HttpStatusCode.InternalServerError, await StatusWithout("/nFinance.exe", Url + "createoffer"));
    }

    [Fact]
    public async Task PostIsNotFound()
    {
        var response = await Host.Http.PostAsync(Url, new StringContent("x"));
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }
}
