/*
 * Shares one running site among all test classes and gives each test its own HTTP session. Stack
 * is the xUnit collection fixture that boots and tears down the site. Browser wraps one HttpClient
 * per session and builds helpers on it, from Get and Post up to Login, Add and IdOf. These helpers
 * assemble the form fields the site expects and unwrap its JSON-in-a-string answers.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Timetable.Tests;

// Starts the stack as start.sh does (SQL Server stand-in, FastCGI server, nginx) on a new database,
// and stops exactly the processes it started.
public sealed class Stack : IDisposable
{
    public const string Address = "http://127.0.0.1:8080";
    public static readonly string Root = FindRoot();
    readonly Process process;
    readonly string database = Path.Combine(Path.GetTempPath(), $"timetable-test-{Guid.NewGuid():N}.db");

    public Stack()
    {
        // The fresh database path is start.sh's only argument, so each fixture works on a new
        // file.
        process = Process.Start(new ProcessStartInfo("bash", [Path.Combine(Root, "start.sh"), database]))!;
        var until = DateTime.Now.AddMinutes(3);
        while (!Answers())
        {
            // Failing here fails the fixture, and with it every test in the collection.
            Assert.True(DateTime.Now < until, "the stack did not answer in time");
            Thread.Sleep(500);
        }
    }

    static bool Answers()
    {
        try
        {
            // .Result wraps a refused connection in AggregateException, and any status other than
            // 200 also counts as not ready yet.
            return new HttpClient().GetAsync(Address + "/Sweet/Alert").Result.StatusCode == HttpStatusCode.OK;
        }
        catch (AggregateException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Killing the whole tree stops what bash started as well as bash itself.
        process.Kill(entireProcessTree: true);
        process.WaitForExit();
        // The pattern also removes files whose names extend the database file's name.
        foreach (var file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(database) + "*")) File.Delete(file);
    }

    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "start.sh"))) dir = dir.Parent!;
        return dir.FullName;
    }
}

/// <summary>
/// Classes marked [Collection("stack")] share one Stack, built before their first test and disposed
/// after their last.
/// </summary>
[CollectionDefinition("stack")]
public class StackCollection : ICollectionFixture<Stack> { }

// A browser's session: its own cookies, no redirects followed.
public class Browser
{
    /// <summary>
    /// Start and end times index into these rows, and rowspan is their difference. For example,
    /// 09:00 to 11:00 gives 3 - 1 = 2.
    /// </summary>
    static readonly string[] Slots = { "08:00", "09:00", "10:00", "11:00", "12:00", "13:30", "14:30", "15:30", "16:30", "17:30", "18:30", "19:30", "20:30", "21:30" };
    /// <summary>
    /// Redirects are not followed, so tests see the 302 to the login page. The cookie container
    /// keeps each Browser's login separate.
    /// </summary>
    readonly HttpClient http = new(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(Stack.Address) };

    public Task<HttpResponseMessage> Get(string url) => http.GetAsync(url);

    public Task<HttpResponseMessage> Send(string url, HttpContent content) => http.PostAsync(url, content);

    public Task<HttpResponseMessage> Post(string url, params (string name, string value)[] fields) =>
        Send(url, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.name, f.value))));

    public async Task<string> Page(string url)
    {
        var response = await Get(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    // A JSON answer: a JSON string that holds the object.
    public static async Task<JsonElement> Answer(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The body is a JSON string literal whose text is itself JSON, so it is deserialized to a
        // string and then parsed.
        return JsonDocument.Parse(JsonSerializer.Deserialize<string>(await response.Content.ReadAsStringAsync())!).RootElement;
    }

    public async Task<string> Msg(string url, params (string, string)[] fields) => (await Answer(await Post(url, fields))).GetProperty("msg").GetString()!;

    public Task<string> Login(string password = "admin1234") => Msg("/Home/login", ("username", "admin"), ("password", password));

    public static async Task<Browser> LoggedIn()
    {
        var browser = new Browser();
        await browser.Login();
        return browser;
    }

    /// <summary>
    /// repeat is "True" or "False" from bool.ToString, rep_end is empty when there is no repeat,
    /// and rep_day is always 7.
    /// </summary>
    public Task<string> Add(string text, string room, string date, string start, string end, string repeatUntil = null) =>
        Msg("/Home/add11", Course(text, room, date, start, end,
            ("repeat", (repeatUntil != null).ToString()), ("rep_end", repeatUntil ?? ""), ("rep_day", "7")));

    public static (string, string)[] Course(string text, string room, string date, string start, string end, params (string, string)[] more) =>
        [("text", text), ("classroom", room), ("startdate", date + " " + start), ("enddate", date + " " + end),
         ("rowspan", (Array.IndexOf(Slots, end) - Array.IndexOf(Slots, start)).ToString()), ("color", "#123456"), .. more];

    // The id of the course named text on the week page of room, on date.
    public async Task<string> IdOf(string room, string text, string date) =>
        Regex.Match(await Page("/Home/Index_?room=" + room), $@"<td>{text}</td>\s*<td>{date}</td>.*?edit\((\d+)\)", RegexOptions.Singleline).Groups[1].Value;
}
