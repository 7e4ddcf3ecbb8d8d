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
    [InlineData("createinvoice%20%7B%22order%22:7%7D", "\n-createinvoice\n{%22order%22:7}\n", "WebshopAutomate Notification - New Purchase")]
    public async Task CommandGoesToTheHostAndNoticeIsMailed(string command, string arguments, string subject)
    {
        Assert.Equal("Request received", await Host.Http.GetStringAsync(Url + command));
        Assert.Equal(arguments, File.ReadAllText(host.Root + "/nFinance.log"));
        Assert.Contains("To: owner@example.com", host.Mail(subject));
    }

    [Fact]
    public async Task PostIsNotFound()
    {
        var response = await Host.Http.PostAsync(Url, new StringContent("x"));
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }
}
