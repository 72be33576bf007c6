/*
 * Runs a classroom booking schedule kept in the SQL Server table `class`. It renders one room's
 * bookings, builds a day grid of time slots by room, and serves JSON endpoints that create, load,
 * update and delete bookings, plus a login that stores the user in Session. Each action opens its
 * own connection from the "host" connection string. Reads use ADO.NET adapters or readers, and
 * writes use Dapper's Execute inside a transaction that is committed on success or rolled back in
 * the catch. The room codes and time slots are hard-coded in several places, and day_action2 and
 * data_color_in depend on the same ten-room, fourteen-slot layout to place each booking in the
 * grid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Dapper;
using System.Configuration;
using ver3.Models;
using Newtonsoft.Json;
using PagedList;
using ExcelDataReader;

namespace ver3.Controllers
{
    /// <summary>
    /// The JSON actions serialize a ReturnMSG (states plus msg) to a string with JsonConvert and
    /// pass that string to Json(), so the client receives a JSON string whose content is itself
    /// JSON text.
    /// </summary>
    public class HomeController : Controller
    {
        /// <summary>
        /// Opens on room E006: its bookings become the model, and the room drop-down starts with
        /// E006 selected.
        /// </summary>
        public ActionResult Index()
        {
            ViewBag.states = "boss";
            // class_funtion swallows query errors, so a database failure reaches the view as an
            // empty list instead of an exception.
            var data = class_funtion("E006");
          
            // The ten room codes, written without padding; they must match the classroom column
            // values after spaces are stripped.
            var SL = new List<SelectListItem>
            {
                    new SelectListItem { Text = "E006", Value = "E006" },
                    new SelectListItem { Text = "E211", Value = "E211" },
                    new SelectListItem { Text = "E212", Value = "E212" },
                    new SelectListItem { Text = "E213", Value = "E213" },
                    new SelectListItem { Text = "E217", Value = "E217" },
                    new SelectListItem { Text = "C117", Value = "C117" },
                    new SelectListItem { Text = "C120", Value = "C120" },
                    new SelectListItem { Text = "C125", Value = "C125" },
                    new SelectListItem { Text = "C220", Value = "C220" },
                    new SelectListItem { Text = "C342", Value = "C342" }
            };
            // Fourteen slots: hourly from 08:00 to 12:00, then a half-hour jump to 13:30 and
            // hourly up to 21:30. This is the same sequence day_action2 steps through to build its
            // fourteen grid rows.
            var TL = new List<SelectListItem>
            {
                    new SelectListItem { Text = "08:00", Value = "08:00" },
                    new SelectListItem { Text = "09:00", Value = "09:00" },
                    new SelectListItem { Text = "10:00", Value = "10:00" },
                    new SelectListItem { Text = "11:00", Value = "11:00" },
                    new SelectListItem { Text = "12:00", Value = "12:00" },
                    new SelectListItem { Text = "13:30", Value = "13:30" },
                    new SelectListItem { Text = "14:30", Value = "14:30" },
                    new SelectListItem { Text = "15:30", Value = "15:30" },
                    new SelectListItem { Text = "16:30", Value = "16:30" },
                    new SelectListItem { Text = "17:30", Value = "17:30" },
                     new SelectListItem { Text = "18:30", Value = "18:30" },
                    new SelectListItem { Text = "19:30", Value = "19:30" },
                    new SelectListItem { Text = "20:30", Value = "20:30" },
                    new SelectListItem { Text = "21:30", Value = "21:30" }
            };
            // First throws InvalidOperationException if E006 is ever removed from the list above.
            SL.First(q => q.Value == "E006").Selected = true;
            //第一次顯示名稱
            ViewBag.SelectList = SL;
            ViewBag.TimeList = TL;
            ViewBag.msg = "E006";
            return View("~/Views/Home/Index.cshtml", data);

        }
        /// <summary>
        /// Works like Index for any room passed in, but marks no drop-down item as selected and
        /// leaves ViewBag.states unset. A room with no bookings, or a failed query, gives an empty
        /// model.
        /// </summary>
        public ActionResult Index_(string room)
        {

            var data = class_funtion(room);
            var SL = new List<SelectListItem>
            {
                    new SelectListItem { Text = "E006", Value = "E006" },
                    new SelectListItem { Text = "E211", Value = "E211" },
                    new SelectListItem { Text = "E212", Value = "E212" },
                    new SelectListItem { Text = "E213", Value = "E213" },
                    new SelectListItem { Text = "E217", Value = "E217" },
                    new SelectListItem { Text = "C117", Value = "C117" },
                    new SelectListItem { Text = "C120", Value = "C120" },
                    new SelectListItem { Text = "C125", Value = "C125" },
                    new SelectListItem { Text = "C220", Value = "C220" },
                    new SelectListItem { Text = "C342", Value = "C342" }
            };
            var TL = new List<SelectListItem>
            {
                    new SelectListItem { Text = "08:00", Value = "08:00" },
                    new SelectListItem { Text = "09:00", Value = "09:00" },
                    new SelectListItem { Text = "10:00", Value = "10:00" },
                    new SelectListItem { Text = "11:00", Value = "11:00" },
                    new SelectListItem { Text = "12:00", Value = "12:00" },
                    new SelectListItem { Text = "13:30", Value = "13:30" },
                    new SelectListItem { Text = "14:30", Value = "14:30" },
                    new SelectListItem { Text = "15:30", Value = "15:30" },
                    new SelectListItem { Text = "16:30", Value = "16:30" },
                    new SelectListItem { Text = "17:30", Value = "17:30" },
                     new SelectListItem { Text = "18:30", Value = "18:30" },
                    new SelectListItem { Text = "19:30", Value = "19:30" },
                    new SelectListItem { Text = "20:30", Value = "20:30" },
                    new SelectListItem { Text = "21:30", Value = "21:30" }
            };
            ViewBag.SelectList = SL;
            ViewBag.TimeList = TL;

            // Returns the chosen room to the view, just as Index returns "E006".
            ViewBag.msg = room;
            return View("~/Views/Home/Index.cshtml", data);

        }


        /// <summary>
        /// Renders the day page shell with no model; the grid itself comes from day_action2.
        /// </summary>
        public ActionResult day_action()
        {
            ViewBag.states = "day";
            return View("~/Views/Home/day.cshtml");

        }


        /// <summary>
        /// Builds the day grid for one date as a partial view: a header row of rooms, then fourteen
        /// slot rows, each with a time cell followed by one cell per room.
        /// </summary>
        public ActionResult day_action2(string date)
        {

            // A missing or empty date falls back to today, in the same yyyy-MM-dd form the query
            // expects.
            if (date == null || date == "")
            {
                date = DateTime.Today.ToString("yyyy-MM-dd");
            }
            //table初始化
            MyTableViewModel model = new MyTableViewModel
            {
                Rows = new List<List<string>>
                    {
                        new List<string> { " ", " E006 ", " E211 ", " E212 ", " E213 ", " E217 ", " C117 ", " C120 ", " C125 ", " C220 ", "C342" }
                    },
                RowsWithRowspan = new List<List<TableCellWithRowspan>>
                    {
                        new List<TableCellWithRowspan> { new TableCellWithRowspan { Value = "08:00", Rowspan = 1 } },
                        new List<TableCellWithRowspan> { new TableCellWithRowspan { Value = "09:00", Rowspan = 1 } },
                        new List<TableCellWithRowspan> { new TableCellWithRowspan { Value = "10:00", Rowspan = 1 } },
                        new List<TableCellWithRowspan> { new TableCellWithRowspan { Value = "11:00", Rowspan = 1 } },
                        new List<TableCellWithRowspan> { new TableCellWithRowspan { Value = "12:00", Rowspan = 1 } },

                        new List<TableCellWithRowspan> { new TableCellWithRowspan { Value = "13:30", Rowspan = 1 } },
                        new List<TableCellWithRowspan> { new TableCellWithRowspan { Value = "14:30", Rowspan = 1 } },
                        new List<TableCellWithRowspan> { new TableCellWithRowspan { Value = "15:30", Rowspan = 1 } },
                        new List<TableCellWithRowspan> { new TableCellWithRowspan { Value = "16:30", Rowspan = 1 } },
                        new List<TableCellWithRowspan> { new TableCellWithRowspan { Value = "17:30", Rowspan = 1 } },

                        new List<TableCellWithRowspan> { new TableCellWithRowspan { Value = "18:30", Rowspan = 1 } },
                        new List<TableCellWithRowspan> { new TableCellWithRowspan { Value = "19:30", Rowspan = 1 } },
                        new List<TableCellWithRowspan> { new TableCellWithRowspan { Value = "20:30", Rowspan = 1 } },
                        new List<TableCellWithRowspan> { new TableCellWithRowspan { Value = "21:30", Rowspan = 1 } },
                    }
            };
            // Any exception ends the grid fill early but still returns the partial view. A bad
            // date, for example, fails before any room cells are added, so each row keeps only its
            // time cell.
            try
            {
                using (SqlConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["host"].ConnectionString))
                {
                    connection.Open();
                    // Convert.ToDateTime parses with the server's current culture; only date2, the
                    // next midnight, is used from it.
                    DateTime date1 = Convert.ToDateTime(date);
                    DateTime date2 = date1.AddDays(1);
                    DataTable table = new DataTable();



                    // BETWEEN includes both ends, so rows from 00:00 of the date up to and
                    // including 00:00 of the next day are returned. A row at the next midnight
                    // matches no slot below and is simply not placed.
                    SqlCommand command = new SqlCommand("select * from class where startdate between @startDate and @endDate", connection);
                    command.Parameters.AddWithValue("@startDate", date);
                    command.Parameters.AddWithValue("@endDate", date2.ToString("yyyy-MM-dd"));
                    SqlDataAdapter adapter = new SqlDataAdapter(command);
                    adapter.Fill(table);
                    // Only TimeOfDay is compared below, so anchoring the slot clock on today
                    // instead of the requested date has no effect on matching.
                    DateTime slotTime = DateTime.Today.AddHours(8);
                    // Marks the 12:00 slot, after which the clock jumps an extra half hour.
                    DateTime noon = DateTime.Today.AddHours(12);
                    string classroom;
                    short rowspan;
                    DateTime time;

                    //table值範例
                    for (int j = 0; j < 10; j++)
                    {
                        // With the outer loop, this appends ten empty cells to each of the
                        // fourteen rows. Index 0 stays the time cell, and indexes 1–10 line up
                        // with the rooms in the header and the switch below.
                        for (int i = 0; i < 14; i++)
                        {
                            model.RowsWithRowspan[i].Add(new TableCellWithRowspan { Value = "", Rowspan = 1 });
                        }
                    }

                    // Slot i is matched against every fetched row before the clock advances.
                    // Trace: i=0 is 08:00, i=4 is 12:00, then 12:00+30+60 gives 13:30 for i=5, and
                    // i=13 ends at 21:30.
                    for (int i = 0; i < 14; i++)
                    {
                        foreach (DataRow row in table.Rows)
                        {
                            // Columns are read by position from select *: 1 text, 2 startdate, 4
                            // classroom, 5 rowspan, 6 color (read in data_color_in). The table's
                            // column order must stay fixed. Spaces are stripped so the value
                            // matches the case labels.
                            classroom = row[4].ToString();
                            classroom = classroom.Replace(" ", "");
                            // A null or non-numeric rowspan makes Int16.Parse throw, and the outer
                            // catch then stops the whole grid fill.
                            rowspan = Int16.Parse(row[5].ToString());
                            time = DateTime.Parse(row[2].ToString());
                            // A booking is placed only if it starts exactly on a slot time. A
                            // 13:00 start, for example, matches neither 12:00 nor 13:30 and never
                            // appears.
                            if (time.TimeOfDay == slotTime.TimeOfDay)
                            {

                                // Each case maps a room to its grid column, 1 through 10, in
                                // header order; rooms not listed are skipped.
                                switch (classroom)
                                {
                                    case "E006":
                                        data_color_in(i, 1, rowspan, model, row);
                                        break;
                                    case "E211":
                                        data_color_in(i, 2, rowspan, model, row);
                                        break;
                                    case "E212":
                                        data_color_in(i, 3, rowspan, model, row);
                                        break;
                                    case "E213":
                                        data_color_in(i, 4, rowspan, model, row);
                                        break;
                                    case "E217":
                                        data_color_in(i, 5, rowspan, model, row);
                                        break;
                                    case "C117":
                                        data_color_in(i, 6, rowspan, model, row);
                                        break;
                                    case "C120":
                                        data_color_in(i, 7, rowspan, model, row);
                                        break;
                                    case "C125":
                                        data_color_in(i, 8, rowspan, model, row);
                                        break;
                                    case "C220":
                                        data_color_in(i, 9, rowspan, model, row);
                                        break;
                                    case "C342":
                                        data_color_in(i, 10, rowspan, model, row);
                                        break;
                                }
                            }

                        }
                        // Once the 12:00 slot is done, 30 extra minutes are added so the next slot
                        // is 13:30, not 13:00.
                        if (slotTime == noon)
                        {
                            slotTime = slotTime.AddMinutes(30);
                        }
                        // The normal one-hour step between slots.
                        slotTime = slotTime.AddMinutes(60);
                    }
                }
                // These ViewBag values are set only when the fill completes without an exception.
                ViewBag.states = "day";
                ViewBag.msg = date;
            }
            catch (Exception)
            {
            }
            
            return PartialView("~/Views/Home/day_action2.cshtml", model);
        }

        /// <summary>
        /// Returns the add form as a partial view, with room and time drop-downs and E006
        /// preselected.
        /// </summary>
        [AdminAuthorize]
        public ActionResult add1()
        {

            var SL = new List<SelectListItem>
            {
                    new SelectListItem { Text = "E006", Value = "E006" },
                    new SelectListItem { Text = "E211", Value = "E211" },
                    new SelectListItem { Text = "E212", Value = "E212" },
                    new SelectListItem { Text = "E213", Value = "E213" },
                    new SelectListItem { Text = "E217", Value = "E217" },
                    new SelectListItem { Text = "C117", Value = "C117" },
                    new SelectListItem { Text = "C120", Value = "C120" },
                    new SelectListItem { Text = "C125", Value = "C125" },
                    new SelectListItem { Text = "C220", Value = "C220" },
                    new SelectListItem { Text = "C342", Value = "C342" }
            };
            var TL = new List<SelectListItem>
            {
                    new SelectListItem { Text = "08:00", Value = "08:00" },
                    new SelectListItem { Text = "09:00", Value = "09:00" },
                    new SelectListItem { Text = "10:00", Value = "10:00" },
                    new SelectListItem { Text = "11:00", Value = "11:00" },
                    new SelectListItem { Text = "12:00", Value = "12:00" },
                    new SelectListItem { Text = "13:30", Value = "13:30" },
                    new SelectListItem { Text = "14:30", Value = "14:30" },
                    new SelectListItem { Text = "15:30", Value = "15:30" },
                    new SelectListItem { Text = "16:30", Value = "16:30" },
                    new SelectListItem { Text = "17:30", Value = "17:30" },
                     new SelectListItem { Text = "18:30", Value = "18:30" },
                    new SelectListItem { Text = "19:30", Value = "19:30" },
                    new SelectListItem { Text = "20:30", Value = "20:30" },
                    new SelectListItem { Text = "21:30", Value = "21:30" }
            };
            SL.First(q => q.Value == "E006").Selected = true;	//第一次顯示名稱
            ViewBag.SelectList = SL;
            ViewBag.TimeList = TL;
            ViewBag.states = "day";
            return PartialView("~/Views/Home/info.cshtml");

        }
        /// <summary>
        /// Creates one booking, or a repeating series every rep_day days up to rep_end, after
        /// checking that none of the dates overlaps an existing booking in the same room.
        /// </summary>
        [AdminAuthorize]
        [HttpPost]
        public ActionResult add11(HomeViewModel data_json)
        {
            string json = "";
            string query = "";
            using (SqlConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["host"].ConnectionString))
            {
                connection.Open();
                SqlTransaction transaction = connection.BeginTransaction();
                ReturnMSG returnMSG = new ReturnMSG();
                try
                {
                    // Only the Hour parts are compared. For example, 09:00–09:30 is rejected (9 >=
                    // 9), while 10:30–11:00 passes (10 < 11).
                    if (data_json.startdate.Hour >= data_json.enddate.Hour)
                    {
                        returnMSG.states = "error";
                        returnMSG.msg = "結束時間必須大於起始時間";
                        json = JsonConvert.SerializeObject(returnMSG);
                        connection.Close();
                        return Json(json);
                    }
                    // rep_day must be at least 1, because the server-side WHILE loop below
                    // advances by exactly that many days; rep_end may not fall before the start
                    // date.
                    if (data_json.repeat && (data_json.rep_day < 1 || data_json.rep_end < data_json.startdate.Date))
                    {
                        returnMSG.states = "error";
                        returnMSG.msg = "請檢查輸入資料";
                        json = JsonConvert.SerializeObject(returnMSG);
                        connection.Close();
                        return Json(json);
                    }
                    //檢查DB時間
                    query = "select id from class WHERE startdate < @endDate AND enddate > @startDate AND classroom=@classroom;";
                    SqlCommand command = new SqlCommand(query, connection, transaction);
                    command.Parameters.AddWithValue("@startDate", data_json.startdate);
                    command.Parameters.AddWithValue("@endDate", data_json.enddate);
                    command.Parameters.AddWithValue("@classroom", data_json.classroom);
                    SqlDataAdapter adapter = new SqlDataAdapter(command);
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    // Repeats the overlap check for each future occurrence, appending every result
                    // to the same DataSet table. Example: start on a Monday at 09:00, rep_day 7,
                    // rep_end the next Monday. The limit is rep_end+1 day, that Tuesday 00:00, so
                    // day 7 is checked and day 14 is not.
                    for (int days = data_json.rep_day; data_json.repeat && data_json.startdate.AddDays(days) <= data_json.rep_end.AddDays(1); days += data_json.rep_day)
                    {
                        command.Parameters["@startDate"].Value = data_json.startdate.AddDays(days);
                        command.Parameters["@endDate"].Value = data_json.enddate.AddDays(days);
                        adapter.Fill(ds);
                    }

                    // A single conflicting row on any occurrence rejects the whole request, and
                    // nothing is inserted.
                    if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    {
                        returnMSG.msg = "該時間已有課程存在";
                        returnMSG.states = "error";
                    }
                    else
                    {
                        //插入資料
                        if (data_json.repeat == false)
                        {
                            // Dapper binds @text, @startdate, @enddate, @classroom, @rowspan and
                            // @color from data_json's properties of the same names.
                            query = "insert into class (text,startdate,enddate,classroom,rowspan,color) values(@text,@startdate,@enddate,@classroom,@rowspan,@color)";
                            connection.Execute(query, data_json, transaction: transaction, commandType: CommandType.Text);
                            transaction.Commit();
                        }
                        else
                        {
                            //批量新增
                            query = @"WHILE @startdate <= @rep_end
                                    BEGIN
                                    INSERT INTO class(text, startdate,enddate,classroom,rowspan,color) values(@text,@startdate,@enddate,@classroom,@rowspan,@color)

                                         set @startdate=DATEADD(DD, @rep_day, @startdate)
                                        set @enddate=DATEADD(DD, @rep_day, @enddate)
	                                     end";
                            // rep_end is a date at midnight, so moving it one day later lets an
                            // occurrence that starts later on the rep_end day still be inserted.
                            // This matches the +1 day limit used in the check loop.
                            data_json.rep_end = data_json.rep_end.AddDays(1);
                            connection.Execute(query, data_json, transaction: transaction, commandType: CommandType.Text);
                            transaction.Commit();
                        }

                        // Success is reported only after Commit has returned.
                        returnMSG.msg = data_json.classroom + " " + data_json.text + " 加入成功";
                        returnMSG.states = "success";
                    }
                    json = JsonConvert.SerializeObject(returnMSG);
                    connection.Close();
                }
                catch (Exception ex)
                {
                    // On failure the reply is the raw exception message rather than a serialized
                    // ReturnMSG, and everything inserted in this request is rolled back.
                    json = ex.Message;
                    transaction.Rollback();
                }
            }
            ViewBag.states = "day";
            return Json(json);
        }
        /// <summary>
        /// Loads one booking by id for the edit form and returns it as JSON. Times are reduced to
        /// HH:mm, the date goes into a separate field, and spaces are removed from the classroom.
        /// </summary>
        [AdminAuthorize]
        [HttpPost]
        public ActionResult Edit(string id)
        {
            //getroom
            var SL = new List<SelectListItem>
            {
                    new SelectListItem { Text = "E006", Value = "E006" },
                    new SelectListItem { Text = "E211", Value = "E211" },
                    new SelectListItem { Text = "E212", Value = "E212" },
                    new SelectListItem { Text = "E213", Value = "E213" },
                    new SelectListItem { Text = "E217", Value = "E217" },
                    new SelectListItem { Text = "C117", Value = "C117" },
                    new SelectListItem { Text = "C120", Value = "C120" },
                    new SelectListItem { Text = "C125", Value = "C125" },
                    new SelectListItem { Text = "C220", Value = "C220" },
                    new SelectListItem { Text = "C342", Value = "C342" }
            };
            var TL = new List<SelectListItem>
            {
                    new SelectListItem { Text = "08:00", Value = "08:00" },
                    new SelectListItem { Text = "09:00", Value = "09:00" },
                    new SelectListItem { Text = "10:00", Value = "10:00" },
                    new SelectListItem { Text = "11:00", Value = "11:00" },
                    new SelectListItem { Text = "12:00", Value = "12:00" },
                    new SelectListItem { Text = "13:30", Value = "13:30" },
                    new SelectListItem { Text = "14:30", Value = "14:30" },
                    new SelectListItem { Text = "15:30", Value = "15:30" },
                    new SelectListItem { Text = "16:30", Value = "16:30" },
                    new SelectListItem { Text = "17:30", Value = "17:30" },
                     new SelectListItem { Text = "18:30", Value = "18:30" },
                    new SelectListItem { Text = "19:30", Value = "19:30" },
                    new SelectListItem { Text = "20:30", Value = "20:30" },
                    new SelectListItem { Text = "21:30", Value = "21:30" }
            };
            editModel data = new editModel();
            using (SqlConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["host"].ConnectionString))
            {
                connection.Open();

                try
                {
                    DataTable table = new DataTable();


                    // The id is passed as a parameter exactly as received.
                    SqlCommand command = new SqlCommand("SELECT * FROM class where id= @id ", connection);
                    command.Parameters.AddWithValue("@id", id);

                    SqlDataAdapter adapter = new SqlDataAdapter(command);

                    adapter.Fill(table);
                    // If more than one row matches, the last one wins. If none matches, data stays
                    // a default editModel; the Parse calls below then throw, and that empty object
                    // is what gets returned.
                    foreach (DataRow row in table.Rows)
                    {
                        data = new editModel
                        {
                            id = row["id"].ToString(),
                            text = row["text"].ToString(),
                            startdate = row["startdate"].ToString(),
                            enddate = row["enddate"].ToString(),
                            classroom = row["classroom"].ToString(),
                            color = row["color"].ToString()
                        };

                    }

                    // The stored date strings are parsed back to DateTime so they can be split
                    // into a date part and HH:mm time parts.
                    DateTime starttime = DateTime.Parse(data.startdate);
                    DateTime endtime = DateTime.Parse(data.enddate);
                    data.classroom = data.classroom.Replace(" ", "");
                    data.startdate = starttime.ToString("HH:mm");
                    data.enddate = endtime.ToString("HH:mm");
                    data.date = starttime.ToString("yyyy-MM-dd");

                }
                catch (Exception)
                {
                }

                connection.Close();
            }
            ViewBag.SelectList = SL;
            ViewBag.TimeList = TL;
            return Json(JsonConvert.SerializeObject(data));

        }
        /// <summary>
        /// Updates one booking by id, or, when Multiplex is set, a weekly series that starts from
        /// the old values. The same hour check and overlap check as add11 apply first.
        /// </summary>
        [AdminAuthorize]
        [HttpPost]
        public ActionResult Update(HomeViewModel data_json)
        {
            
                string json = "";
                string query = "";
                ReturnMSG returnmsg = new ReturnMSG();
                using (SqlConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["host"].ConnectionString))
                {
                    connection.Open();
                    SqlTransaction transaction = connection.BeginTransaction();
                    try
                    {
                        if (data_json.startdate.Hour >= data_json.enddate.Hour)
                        {
                            returnmsg.states = "error";
                            returnmsg.msg = "結束時間必須大於起始時間";
                            json = JsonConvert.SerializeObject(returnmsg);
                            connection.Close();
                            return Json(json);
                        }
                        // Same overlap test as add11, except that id<>@id stops the booking from
                        // conflicting with itself.
                        query = "select id from class WHERE startdate < @endDate AND enddate > @startDate AND classroom=@classroom AND id<>@id;";
                        SqlCommand command = new SqlCommand(query, connection, transaction);
                        command.Parameters.AddWithValue("@startDate", data_json.startdate);
                        command.Parameters.AddWithValue("@endDate", data_json.enddate);
                        command.Parameters.AddWithValue("@classroom", data_json.classroom);
                        command.Parameters.AddWithValue("@id", data_json.id);
                        SqlDataAdapter adapter = new SqlDataAdapter(command);
                        DataSet ds = new DataSet();
                        adapter.Fill(ds);

                        if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)

                        {
                            returnmsg.msg = "該時間已有課程存在";
                            returnmsg.states = "error";
                        }
                        else
                        {
                            // Series mode: the old text, start and room identify each weekly
                            // occurrence, and each one is moved to the new values in turn.
                            if (data_json.Multiplex == true)
                            {
                                //批量修改
                                int rowsAffected = 1;
                                // oldData arrives as a JSON string inside the request. The old
                                // start is rebuilt from its date field plus the HH:mm of its
                                // startdate.
                                oldData olddata = JsonConvert.DeserializeObject<oldData>(data_json.oldData);
                                olddata.startdate = DateTime.Parse(olddata.date + " " + olddata.startdate.ToString("HH:mm"));
                                MultiplexData multiplex = new MultiplexData
                                {
                                    text = data_json.text,
                                    startdate = data_json.startdate,
                                    enddate = data_json.enddate,
                                    rowspan = data_json.rowspan,
                                    classroom = data_json.classroom,
                                    oldtext = olddata.text,
                                    oldstartdate = olddata.startdate,
                                    oldclassroom= olddata.classroom
                                };
                                // The loop continues only while an update matched exactly one row.
                                // It stops at the first week where no row, or more than one row,
                                // has the old text, start and room. Example: three Monday rows are
                                // updated, and the fourth week matches nothing.
                                while (rowsAffected == 1)
                                {
                                    // Unlike the first check, this query has no id exclusion. More
                                    // than one row in the target slot counts as a clash, which
                                    // allows for the occurrence itself already sitting there.
                                    query = "select id from class WHERE startdate < @endDate AND enddate > @startDate AND classroom=@classroom ;";
                                    SqlCommand command1 = new SqlCommand(query, connection, transaction);
                                    command1.Parameters.AddWithValue("@startDate", data_json.startdate);
                                    command1.Parameters.AddWithValue("@endDate", data_json.enddate);
                                    command1.Parameters.AddWithValue("@classroom", data_json.classroom);
                                    SqlDataAdapter adapter1 = new SqlDataAdapter(command1);
                                    ds = new DataSet();
                                    adapter1.Fill(ds);

                                    if (ds.Tables[0].Rows.Count> 1)
                                    {
                                        returnmsg.msg = "該時間已有課程存在";
                                        returnmsg.states = "error";
                                        return Json(JsonConvert.SerializeObject(returnmsg));
                                    }
                                    // In series mode the color is not changed; only the single-row
                                    // branch below also sets color.
                                    query = "update class set text=@text,startdate=@startdate,enddate=@enddate,classroom=@classroom,rowspan=@rowspan where text=@oldtext and startdate=@oldstartdate and classroom=@oldclassroom";
                                    rowsAffected = connection.Execute(query, multiplex, transaction: transaction, commandType: CommandType.Text);
                                    // Old start, new start and new end all move forward 7 days
                                    // together, so each iteration addresses the next week's
                                    // occurrence.
                                    multiplex.oldstartdate = multiplex.oldstartdate.AddDays(7);
                                    multiplex.startdate = multiplex.startdate.AddDays(7);
                                    multiplex.enddate = multiplex.enddate.AddDays(7);
                                    // data_json is shifted as well, because the next overlap check
                                    // reads its dates rather than multiplex's.
                                    data_json.startdate = data_json.startdate.AddDays(7);
                                    data_json.enddate = data_json.enddate.AddDays(7);
                                }
                                transaction.Commit();

                            }
                            else
                            {
                                // Single-row update by id, including color.
                                query = "update class set text=@text,startdate=@startdate,enddate=@enddate,classroom=@classroom,rowspan=@rowspan,color=@color where id=@id";
                                connection.Execute(query, data_json, transaction: transaction, commandType: CommandType.Text);
                                transaction.Commit();
                            }
                            returnmsg.msg = data_json.classroom + " " + data_json.text + " 更新成功";
                            returnmsg.states = "success";

                        }
                        connection.Close();
                    }
                    catch (Exception ex)
                    {
                        // Any exception is reported as an error and the whole update, including
                        // any weekly rows already changed, is rolled back.
                        returnmsg.msg = ex.Message;
                        returnmsg.states = "error";
                        transaction.Rollback();
                    }
                }
                return Json(JsonConvert.SerializeObject(returnmsg));
         
        }

        /// <summary>
        /// Deletes one booking by id, or, when Multiplex is set, a weekly series with the same text
        /// and classroom, starting from the given start.
        /// </summary>
        [AdminAuthorize]
        [HttpPost]
        public ActionResult Delete(HomeViewModel data_json)
        {
            ReturnMSG returnmsg = new ReturnMSG();
            using (SqlConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["host"].ConnectionString))
            {
                connection.Open();
                SqlTransaction transaction = connection.BeginTransaction();

                try
                {
                    if (data_json.Multiplex == true)
                    {
                        int rowsAffected = 1;
                        MultiplexData multiplex = new MultiplexData
                        {
                            text = data_json.text,
                            startdate = data_json.startdate,
                            classroom = data_json.classroom
                        };
                        // Each pass deletes the row at the current start and then moves 7 days
                        // ahead. The loop stops when a pass deletes zero rows or more than one.
                        // Example: rows on the 1st, 8th and 15th are removed, and the 22nd deletes
                        // nothing, which ends the loop.
                        while (rowsAffected == 1)
                        {
                            var query = "delete from class where text=@text and startdate=@startdate and classroom=@classroom";
                            rowsAffected = connection.Execute(query, multiplex, transaction: transaction, commandType: CommandType.Text);
                            multiplex.startdate = multiplex.startdate.AddDays(7);
                        }
                        transaction.Commit();
                    }
                    else
                    {
                        var query = "delete from class where id=@id";
                        // Only id is passed, in an anonymous object, so the other fields of
                        // data_json play no part here.
                        connection.Execute(query, new { id = data_json.id }, transaction: transaction, commandType: CommandType.Text);
                        transaction.Commit();
                    }
                    // The success message uses the submitted text, whether one row or many were
                    // removed.
                    returnmsg.msg = data_json.text + "  刪除成功";
                    returnmsg.states = "success";
                    connection.Close();
                }
                catch (Exception ex)
                {
                    // Failures are reported as an error with the exception message, and every
                    // delete in the request is rolled back.
                    returnmsg.msg = ex.Message;
                    returnmsg.states = "error";
                    transaction.Rollback();
                }
            }

            return Json(JsonConvert.SerializeObject(returnmsg));
        }


        /// <summary>
        /// Returns the login form as a partial view.
        /// </summary>
        public ActionResult login()
        {
            ViewBag.states = "day";
            return PartialView("~/Views/Home/login.cshtml");
        }


        /// <summary>
        /// Checks the username and password against user_table and records the login in
        /// Session["AdminUserID"].
        /// </summary>
        [HttpPost]
        public ActionResult login(login data)
        {
            ViewBag.states = "day";
            string json = "";
            ReturnMSG returnmsg = new ReturnMSG();
            // A missing field gets an error reply before any database work; empty strings still go
            // on to the query.
            if (data.username == null || data.password == null)
            {
                returnmsg.msg = "請檢查輸入資料";
                returnmsg.states = "error";
                json = JsonConvert.SerializeObject(returnmsg);
                return Json(json);
            }

            try
            {
                using (SqlConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["host"].ConnectionString))
                {
                    connection.Open();
                    DataTable table = new DataTable();


                    SqlCommand command = new SqlCommand("SELECT * FROM user_table where username=@username and password=@password", connection);
                    // Both values are sent as NChar parameters and compared as-is against the
                    // stored columns.
                    command.Parameters.Add("username", SqlDbType.NChar);
                    command.Parameters["username"].Value = data.username;
                    command.Parameters.Add("password", SqlDbType.NChar);
                    command.Parameters["password"].Value = data.password;
                    SqlDataAdapter adapter = new SqlDataAdapter(command);

                    adapter.Fill(table);
                    // Only exactly one matching row counts as a login. It stores the row's second
                    // column with spaces removed; zero matches, or duplicate matches, clear the
                    // session value.
                    if (table.Rows.Count == 1)
                    {
                        Session["AdminUserID"] = table.Rows[0][1].ToString().Replace(" ", "");
                        returnmsg.msg = "登入成功";
                        returnmsg.states = "success";

                    }
                    else
                    {
                        returnmsg.msg = "帳號密碼有誤";
                        returnmsg.states = "error";
                        Session["AdminUserID"] = null;
                    }
                    json = JsonConvert.SerializeObject(returnmsg);

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // A database error returns the raw exception text instead of a serialized
                // ReturnMSG.
                json = ex.Message;
            }

            return Json(json);

        }
        /// <summary>
        /// Lists bookings ten per page, optionally filtered by text. Every matching row is read
        /// into memory, and ToPagedList then picks out the requested page.
        /// </summary>
        [AdminAuthorize]
        public ActionResult ItemList(int? page, string searchString)
        {
            ViewBag.states = "day";
            int pageSize = 10; 
            // A missing page number means the first page.
            int pageNumber = (page ?? 1); 

            var items = new List<Item1>();

            using (SqlConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["host"].ConnectionString))
            {
                connection.Open();
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        string query = "SELECT id, text, startdate, enddate, classroom FROM class";
                        if (!string.IsNullOrEmpty(searchString))
                        {
                            // The search text is sent as a parameter and the % wildcards are
                            // joined to it in SQL. Any % or _ typed by the user still act as LIKE
                            // wildcards.
                            query += " WHERE text LIKE '%' + @searchString + '%'";
                        }
                        SqlCommand command = new SqlCommand(query, connection, transaction);
                        if (!string.IsNullOrEmpty(searchString))
                        {
                            command.Parameters.AddWithValue("@searchString", searchString);
                        }
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // These direct casts throw on NULL columns. The catch then rolls
                                // back, and the page shows only the rows read before the failure.
                                var item1 = new Item1
                                {
                                    id = (int) reader["id"],
                                    text = (string)reader["text"],
                                    startdate = (DateTime)reader["startdate"],
                                    enddate = (DateTime)reader["enddate"],
                                    classroom = (string)reader["classroom"],
                                    IsSelected = false 
                                };
                                items.Add(item1);
                            }
                        }
                        transaction.Commit();
                    }
                    catch (Exception)
                    {
                        transaction.Rollback();
                    }
                }
            }

            // items holds every matching row; paging happens here, not in the SQL query.
            var pagedItems = items.ToPagedList(pageNumber, pageSize);
            ViewBag.SearchString = searchString;
            return View(pagedItems);
        }
        /// <summary>
        /// Deletes each selected booking by its id, all in one transaction. A null list, meaning
        /// nothing was posted, returns an error straight away.
        /// </summary>
        [AdminAuthorize]
        [HttpPost]
        public ActionResult DeleteItems(List<Item1> itemsToDelete)
        {
            string json = "";
            int count = 0;
            ReturnMSG returnmsg = new ReturnMSG();
            if (itemsToDelete == null)
            {
                returnmsg.msg = "請勾選課程";
                returnmsg.states = "error";
                json = JsonConvert.SerializeObject(returnmsg);
                return Json(json);
            }
            using (SqlConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["host"].ConnectionString))
            {
                connection.Open();
                SqlTransaction transaction = connection.BeginTransaction();
                try
                {
                    foreach (var itemToDelete in itemsToDelete)
                    {
                        var query = "delete from class where id=@id";
                        // Dapper takes @id from each Item1's id property.
                        connection.Execute(query, itemToDelete, transaction: transaction, commandType: CommandType.Text);
                        // count counts delete statements run, not rows actually removed, so an id
                        // that no longer exists still counts.
                        count += 1;
                    }
                    // If any delete fails, the catch rolls back all of them; an empty list commits
                    // nothing and reports 0.
                    transaction.Commit();
                    returnmsg.msg = count.ToString() + "筆資料成功刪除！";
                    returnmsg.states = "success";

                }
                catch (Exception ex)
                {
                    returnmsg.msg = ex.Message;
                    returnmsg.states = "error";
                    transaction.Rollback();
                }
                json = JsonConvert.SerializeObject(returnmsg);
            }
            return Json(json);
        }

        /// <summary>
        /// Writes one booking into the grid, filling rowspan consecutive slot rows in one room
        /// column starting at slot i. The first cell gets the text and the later cells a single
        /// space; every cell gets the color from row[6] with spaces removed. Example: i=1 (09:00),
        /// rowspan 3 fills 09:00, 10:00 and 11:00.
        /// </summary>
        public static void data_color_in(int i,int column, int rowspan, MyTableViewModel model,DataRow row)
        {
            for (int index = 0; index < rowspan; index++)
            {

                if (index == 0)
                {
                    // If i+rowspan passes row 13, the index throws ArgumentOutOfRangeException.
                    // That ends day_action2's fill through its catch, after the cells written so
                    // far.
                    model.RowsWithRowspan[i + index][column].Value = row[1].ToString();
                }
                else
                {
                    model.RowsWithRowspan[i + index][column].Value = " ";
                }

                model.RowsWithRowspan[i + index][column].color = row[6].ToString().Replace(" ", "");

                // Only the last cell of the run gets Rowspan 10; every other cell keeps the 1 it
                // was created with.
                if (index == rowspan - 1)
                {
                    model.RowsWithRowspan[i + index][column].Rowspan = 10;
                }
            }


        }
        /// <summary>
        /// Returns every booking for one room, not filtered by date, as a List&lt;HomeViewModel&gt;
        /// typed as object. The classroom field of each item is left unset.
        /// </summary>
        public object class_funtion(string room)
        {
            List<HomeViewModel> items = new List<HomeViewModel>();
            using (SqlConnection connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["host"].ConnectionString))
            {
                connection.Open();
                try
                {
                    //--查詢
                    DataTable table = new DataTable();
                    SqlCommand command = new SqlCommand("SELECT * FROM class where classroom= @room ", connection);
                    // The room must match the stored value exactly; no spaces are stripped in the
                    // query.
                    command.Parameters.AddWithValue("@room", room);
                    SqlDataAdapter adapter = new SqlDataAdapter(command);

                    adapter.Fill(table);
                    // A row whose dates fail to parse ends the loop, and the items added before it
                    // are still returned.
                    foreach (DataRow row in table.Rows)
                    {
                        items.Add(new HomeViewModel
                        {
                            id = row["id"].ToString(),
                            text = row["text"].ToString(),
                            startdate = DateTime.Parse(row["startdate"].ToString()),
                            enddate = DateTime.Parse(row["enddate"].ToString()),
                            color = row["color"].ToString(),

                        });
                       
                    }

                }
                catch (Exception)
                {
                }
                connection.Close();

            }

            // An empty list is returned when the room has no bookings or when the query fails.
            return items;
        }

    }
}
