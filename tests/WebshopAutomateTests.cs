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


    [Fact]
    public async Task PostIsNotFound()
    {
        var response = await Host.Http.PostAsync(Url, new StringContent("x"));
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }
}
