/*
 * Drives the account pages through fresh Browser sessions on the shared stack. The alert page
 * renders without login, and login gives distinct answers for a missing password, a wrong one and
 * the right one. A protected action redirects to the login page until that same session logs in.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace Timetable.Tests;

[Collection("stack")]
public class AccountTests
{
    [Fact]
    public async Task AlertPageOpensWithTheLayoutLinks()
    {
        var page = await new Browser().Page("/Sweet/Alert");
        Assert.Contains("alert(", page);
        Assert.Contains("href=\"/Home/ItemList\"", page);
    }

    [Fact]
    public async Task LoginChecksTheAccount()
    {
        var browser = new Browser();
        Assert.Equal("請檢查輸入資料", await browser.Msg("/Home/login", ("username", "admin")));
        Assert.Equal("帳號密碼有誤", await browser.Login("wrong"));
        Assert.Equal("登入成功", await browser.Login());
    }

    [Fact]
    public async Task ProtectedActionRunsOnlyAfterLogin()
    {
        var browser = new Browser();
        var before = await browser.Post("/Home/Edit", ("id", "1"));
        Assert.Equal(HttpStatusCode.Redirect, before.StatusCode);
        Assert.Equal("/Home/login", before.Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.Redirect, (await browser.Post("/Home/add11", Browser.Course("Anonymous", "E006", "2027-04-05", "08:00", "09:00"))).StatusCode);

        await browser.Login();
        // After Login, this Browser's cookie container holds the session, so Edit now answers with
        // a JSON object instead of a redirect.
        Assert.Equal(JsonValueKind.Object, (await Browser.Answer(await browser.Post("/Home/Edit", ("id", "1")))).ValueKind);
    }
}
