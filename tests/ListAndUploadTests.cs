/*
 * Exercises the course list, bulk delete, and spreadsheet upload and download as a logged-in
 * session. Listed scrapes each list row into a "name date time" string, and Upload posts a
 * workbook as multipart form data and returns the msg of the JSON answer. Each test can therefore
 * compare whole lists and messages.
 */
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace Timetable.Tests;

[Collection("stack")]
public class ListAndUploadTests
{
    /// <summary>
    /// The workbook the site serves for download, which the upload test also posts back.
    /// </summary>
    static readonly string Template = Path.Combine(Stack.Root, "src/SweetAlert/SweetAlert/File/example.xlsx");

    /// <summary>
    /// A row is found by its id input, and the next two cells give the name and the start, joined
    /// as e.g. "Paging course 2027-09-13 08:00".
    /// </summary>
    static async Task<List<string>> Listed(Browser browser, string url) =>
        Regex.Matches(await browser.Page(url), @"name=""id"" value=""(\d+)"" /></td>\s*<td>([^<]*)</td>\s*<td>([^<]*)</td>")
            .Select(m => m.Groups[2].Value + " " + m.Groups[3].Value).ToList();

    static async Task<string> Upload(Browser browser, string fileName, byte[] content)
    {
        var form = new MultipartFormDataContent { { new ByteArrayContent(content), "file", fileName } };
        return (await Browser.Answer(await browser.Send("/FileUpload/Upload", form))).GetProperty("msg").GetString()!;
    }

    [Fact]
    public async Task ItemListFindsByPartOfTheNameTenAPage()
    {
        var browser = await Browser.LoggedIn();
        // Weekly from 2027-07-05 to 2027-09-20 makes twelve courses, so page one shows ten of them
        // and page two only 09-13 and 09-20.
        await browser.Add("Paging course", "E006", "2027-07-05", "08:00", "09:00", "2027-09-20");

        var first = await browser.Page("/Home/ItemList?searchString=ging%20co");
        Assert.Equal(10, Regex.Matches(first, "Paging course").Count);
        Assert.Contains("href=\"/Home/ItemList?page=2&amp;searchString=ging%20co\"", first);
        Assert.Equal(["Paging course 2027-09-13 08:00", "Paging course 2027-09-20 08:00"], await Listed(browser, "/Home/ItemList?page=2&searchString=ging%20co"));
    }

    [Fact]
    public async Task DeleteItemsDeletesTheTickedCourses()
    {
        var browser = await Browser.LoggedIn();
        Assert.Equal("請勾選課程", await browser.Msg("/Home/DeleteItems"));

        await browser.Add("Tick one", "E006", "2027-08-02", "13:30", "14:30");
        await browser.Add("Tick two", "E006", "2027-08-03", "13:30", "14:30");
        var id = Regex.Match(await browser.Page("/Home/ItemList?searchString=Tick%20one"), @"name=""id"" value=""(\d+)""").Groups[1].Value;
        // The id goes in an indexed field name, so one form can carry several ticked courses. Here
        // only Tick one is sent.
        Assert.Equal("1筆資料成功刪除！", await browser.Msg("/Home/DeleteItems", ("itemsToDelete[0].id", id)));
        Assert.Equal(["Tick two 2027-08-03 13:30"], await Listed(browser, "/Home/ItemList?searchString=Tick"));
    }

    [Fact]
    public async Task UploadOfTheTemplateAddsItsCourseEveryWeek()
    {
        var browser = await Browser.LoggedIn();
        // The template's one course row becomes five weekly entries, 2027-02-15 through
        // 2027-03-15.
        Assert.Equal("1 筆資料加入成功", await Upload(browser, "example.xlsx", File.ReadAllBytes(Template)));
        Assert.Equal(
            ["Example course 2027-02-15 08:00", "Example course 2027-02-22 08:00", "Example course 2027-03-01 08:00", "Example course 2027-03-08 08:00", "Example course 2027-03-15 08:00"],
            await Listed(browser, "/Home/ItemList?searchString=Example"));
    }

    [Fact]
    public async Task UploadRejectsOtherFilesAndEmptyWorkbooks()
    {
        var browser = await Browser.LoggedIn();
        Assert.Equal("請上傳正確格式", await Upload(browser, "timetable.txt", "not a workbook"u8.ToArray()));
        Assert.Equal("上傳資料為空", await Upload(browser, "short.xlsx", File.ReadAllBytes(Path.Combine(Stack.Root, "tests/data/short.xlsx"))));
    }

    [Fact]
    public async Task DownloadFileReturnsTheTemplate()
    {
        // A fresh Browser that has never logged in gets the file, so the download needs no
        // session.
        var response = await new Browser().Get("/FileUpload/DownloadFile");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(File.ReadAllBytes(Template), await response.Content.ReadAsByteArrayAsync());
    }
}
