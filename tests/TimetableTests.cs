/*
 * Checks adding, showing, editing, moving and deleting courses through a logged-in Browser on the
 * shared stack. Day scrapes the day page into rows of raw cell markup, header row first. Week
 * pages, one per room, are matched by regex on name, date and times. Each test uses its own room
 * or dates, since every test writes into the one database.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Timetable.Tests;

[Collection("stack")]
public class TimetableTests
{
    // The cells of the day table's rows, header first.
    static async Task<List<string[]>> Day(Browser browser, string date) =>
        Regex.Matches(await browser.Page("/Home/day_action2?date=" + date), @"<tr>(.*?)</tr>", RegexOptions.Singleline)
            .Select(row => Regex.Matches(row.Groups[1].Value, @"<t[dh][^>]*>.*?</t[dh]>", RegexOptions.Singleline).Select(c => c.Value).ToArray())
            .ToList();

    [Fact]
    public async Task AddedCourseShowsOnTheWeekAndDayPages()
    {
        var browser = await Browser.LoggedIn();
        Assert.Equal("E212 Algebra 加入成功", await browser.Add("Algebra", "E212", "2027-04-05", "09:00", "11:00"));

        Assert.Matches("<td>Algebra</td>\\s*<td>2027-04-05</td>\\s*<td>09:00</td>\\s*<td>11:00</td>", await browser.Page("/Home/Index_?room=E212"));
        // The course shows only on its own room's week page.
        Assert.DoesNotContain("Algebra", await browser.Page("/Home/Index_?room=E213"));

        var day = await Day(browser, "2027-04-05");
        // Row 0 is the header, where column 3 belongs to E212. Rows 1 and 2 are 08:00 and 09:00,
        // so the 09:00 row carries the name.
        Assert.Contains("E212", day[0][3]);
        Assert.Equal("<td style=\"background: #123456\">Algebra</td>", day[2][3]);
        // 09:00 to 11:00 covers only the 09:00 and 10:00 rows, so row 3 (10:00) is coloured and
        // row 4 (11:00) is not.
        Assert.Contains("#123456", day[3][3]);
        Assert.DoesNotContain("#123456", day[4][3]);
        // Nothing from the course appears on the next day's page.
        Assert.DoesNotContain("Algebra", string.Concat((await Day(browser, "2027-04-06")).SelectMany(r => r)));
    }

    [Fact]
    public async Task RepeatedAddIsWeeklyUntilRepEnd()
    {
        var browser = await Browser.LoggedIn();
        Assert.Equal("E213 Weekly 加入成功", await browser.Add("Weekly", "E213", "2027-04-06", "08:00", "09:00", "2027-04-27"));

        var dates = Regex.Matches(await browser.Page("/Home/Index_?room=E213"), @"<td>Weekly</td>\s*<td>([\d-]+)</td>").Select(m => m.Groups[1].Value);
        Assert.Equal(["2027-04-06", "2027-04-13", "2027-04-20", "2027-04-27"], dates);
    }

    [Fact]
    public async Task AddRejectsEndNotAfterStartAndOverlaps()
    {
        var browser = await Browser.LoggedIn();
        Assert.Equal("結束時間必須大於起始時間", await browser.Add("Late", "E217", "2027-04-07", "10:00", "10:00"));
        Assert.Equal("E217 First 加入成功", await browser.Add("First", "E217", "2027-04-07", "09:00", "11:00"));
        // 10:00–12:00 overlaps First's 09:00–11:00 in the same room.
        Assert.Equal("該時間已有課程存在", await browser.Add("Clash", "E217", "2027-04-07", "10:00", "12:00"));
        // Weekly from 03-31 to 04-14 includes 04-07, so the whole series is refused, and the final
        // check shows none of it was stored.
        Assert.Equal("該時間已有課程存在", await browser.Add("Clash", "E217", "2027-03-31", "10:00", "12:00", "2027-04-14"));
        // A repeat end before the start date gets the input-check message instead of the clash
        // message.
        Assert.Equal("請檢查輸入資料", await browser.Add("Clash", "E217", "2027-05-05", "10:00", "12:00", "2027-05-01"));
        // The same hours in another room are accepted.
        Assert.Equal("C125 Elsewhere 加入成功", await browser.Add("Elsewhere", "C125", "2027-04-07", "10:00", "12:00"));
        Assert.DoesNotContain("Clash", await browser.Page("/Home/Index_?room=E217"));
    }

    [Fact]
    public async Task EditReturnsTheCourseForTheForm()
    {
        var browser = await Browser.LoggedIn();
        await browser.Add("Chemistry", "C220", "2027-04-08", "13:30", "15:30");
        var id = await browser.IdOf("C220", "Chemistry", "2027-04-08");

        // Edit splits the stored start and end into a date field plus time-only fields for the
        // form.
        var course = await Browser.Answer(await browser.Post("/Home/Edit", ("id", id)));
        Assert.Equal(id, course.GetProperty("id").GetString());
        Assert.Equal("Chemistry", course.GetProperty("text").GetString());
        Assert.Equal("13:30", course.GetProperty("startdate").GetString());
        Assert.Equal("15:30", course.GetProperty("enddate").GetString());
        Assert.Equal("2027-04-08", course.GetProperty("date").GetString());
        Assert.Equal("C220", course.GetProperty("classroom").GetString());
    }

    [Fact]
    public async Task UpdateMovesOneCourseOrItsWeeklySeries()
    {
        var browser = await Browser.LoggedIn();
        await browser.Add("Biology", "C342", "2027-04-09", "08:00", "09:00");
        var id = await browser.IdOf("C342", "Biology", "2027-04-09");
        // Update takes the id plus the same fields as adding a course.
        Assert.Equal("C342 Biology 2 更新成功", await browser.Msg("/Home/Update", [("id", id), .. Browser.Course("Biology 2", "C342", "2027-04-09", "10:00", "12:00")]));
        Assert.Matches("<td>Biology 2</td>\\s*<td>2027-04-09</td>\\s*<td>10:00</td>", await browser.Page("/Home/Index_?room=C342"));

        await browser.Add("Series", "C117", "2027-05-03", "08:00", "10:00", "2027-05-17");
        await browser.Add("Series", "C117", "2027-05-04", "08:00", "10:00");
        id = await browser.IdOf("C117", "Series", "2027-05-03");
        // A series update without oldData answers with states "error".
        Assert.Equal("error", (await Browser.Answer(await browser.Post("/Home/Update", [("id", id), ("Multiplex", "true"), .. Browser.Course("Moved", "C117", "2027-05-03", "13:30", "15:30")]))).GetProperty("states").GetString());
        // Edit's raw body, once unwrapped from its JSON string, is sent back unchanged as oldData.
        var edit = await (await browser.Post("/Home/Edit", ("id", id))).Content.ReadAsStringAsync();
        Assert.Equal("C117 Moved 更新成功", await browser.Msg("/Home/Update",
            [("id", id), ("Multiplex", "true"), ("oldData", System.Text.Json.JsonSerializer.Deserialize<string>(edit)!),
             .. Browser.Course("Moved", "C117", "2027-05-03", "13:30", "15:30")]));

        var week = await browser.Page("/Home/Index_?room=C117");
        var moved = Regex.Matches(week, @"<td>Moved</td>\s*<td>([\d-]+)</td>\s*<td>13:30</td>").Select(m => m.Groups[1].Value);
        // All three weekly entries move to 13:30, while the separate 05-04 course with the same
        // name stays at 08:00.
        Assert.Equal(["2027-05-03", "2027-05-10", "2027-05-17"], moved);
        Assert.Matches("<td>Series</td>\\s*<td>2027-05-04</td>\\s*<td>08:00</td>", week);
    }

    [Fact]
    public async Task DeleteRemovesOneCourseOrItsWeeklySeries()
    {
        var browser = await Browser.LoggedIn();
        await browser.Add("Once", "C120", "2027-06-01", "08:00", "09:00");
        var id = await browser.IdOf("C120", "Once", "2027-06-01");
        Assert.Equal("Once  刪除成功", await browser.Msg("/Home/Delete", ("id", id), ("text", "Once")));
        Assert.DoesNotContain("Once", await browser.Page("/Home/Index_?room=C120"));

        await browser.Add("Gone", "C120", "2027-06-07", "10:00", "12:00", "2027-06-21");
        await browser.Add("Gone", "C120", "2027-06-08", "10:00", "12:00");
        // With Multiplex, the series starting 06-07 is removed (06-07, 06-14, 06-21), but the lone
        // 06-08 course with the same name stays.
        Assert.Equal("Gone  刪除成功", await browser.Msg("/Home/Delete",
            ("id", await browser.IdOf("C120", "Gone", "2027-06-07")), ("text", "Gone"), ("startdate", "2027-06-07 10:00"), ("classroom", "C120"), ("Multiplex", "true")));
        var dates = Regex.Matches(await browser.Page("/Home/Index_?room=C120"), @"<td>Gone</td>\s*<td>([\d-]+)</td>").Select(m => m.Groups[1].Value);
        Assert.Equal(["2027-06-08"], dates);
    }
}
