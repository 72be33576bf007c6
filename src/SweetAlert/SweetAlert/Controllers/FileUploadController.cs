/*
 * Takes an Excel timetable uploaded by an admin and turns each data row into a weekly repeating
 * class entry in the class table. The outcome goes back as a ReturnMSG, serialized to a JSON
 * string and then wrapped again by Json. Upload checks the extension, saves a copy under ~/Uploads
 * and reads the first worksheet with ExcelDataReader. It then makes two passes over the rows from
 * index 3: the first rewrites column 1 from a weekday number into a day offset from the start
 * date, and the second builds a HomeViewModel and runs one transaction per row. DownloadFile
 * serves the sample workbook.
 */
using Dapper;
using ExcelDataReader;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using System.Web.Mvc;
using ver3.Models;

namespace ver3.Controllers
{
    public class FileUploadController : Controller
    {

        [AdminAuthorize]
        public ActionResult Index()
        {
            ViewBag.states = "day";
            return View();
        }


        [AdminAuthorize]
        [HttpPost]
        public ActionResult Upload(HttpPostedFileBase file)
        {
            string output = "";
            ReturnMSG msgreturn = new ReturnMSG();
            try
            {
                // A null or zero-length upload falls to the else branch, which gives the same
                // format error as a wrong extension.
                if (file != null && file.ContentLength > 0)
                {
                    // 檢查文件類型
                    if (!Path.GetExtension(file.FileName).Equals(".xls", StringComparison.OrdinalIgnoreCase) &&
                         !Path.GetExtension(file.FileName).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
                    {
                        msgreturn.msg = "請上傳正確格式";
                        msgreturn.states = "error";
                        output = JsonConvert.SerializeObject(msgreturn);
                        return Json(output);
                    }

                    // 檢查檔名是否安全
                    string fileName = Path.GetFileName(file.FileName);
                    // The saved copy is deleted both on the empty-sheet path and after all rows
                    // are processed.
                    string path = Path.Combine(Server.MapPath("~/Uploads"), fileName);

                    file.SaveAs(path);
                    // The reader parses the upload stream itself, not the saved copy, and only the
                    // first sheet is used.
                    var excelReader = ExcelReaderFactory.CreateReader(file.InputStream);
                    var result = excelReader.AsDataSet();
                    DataTable dt = result.Tables[0];
                    

                    // The code expects row 1 to hold the start year, month and day and the
                    // repeat-end year, month and day in columns 0 to 5. Row 2 is skipped and class
                    // rows start at row 3, so fewer than four rows means there are no classes.
                    if (dt.Rows.Count < 4)
                    {
                        msgreturn.msg = "上傳資料為空";
                        msgreturn.states = "warning";
                        output = JsonConvert.SerializeObject(msgreturn);
                        excelReader.Close();
                        System.IO.File.Delete(path);
                        return Json(output);
                    }

                    HomeViewModel model = new HomeViewModel();
                    // int.Parse throws FormatException on a non-numeric cell, and the outer catch
                    // turns that into an error reply carrying the exception text.
                    int year = int.Parse(dt.Rows[1][0].ToString());
                    int month = int.Parse(dt.Rows[1][1].ToString());
                    int day = int.Parse(dt.Rows[1][2].ToString());
                    int startTime, endTime;
                    int rep_end_year = int.Parse(dt.Rows[1][3].ToString());
                    int rep_end_mm = int.Parse(dt.Rows[1][4].ToString());
                    int rep_end_dd = int.Parse(dt.Rows[1][5].ToString());
                    int startHour, endHour;
                    int c = 0;
                    DateTime selectedDate = new DateTime(year, month, day);
                    // DayOfWeek runs from 0 for Sunday to 6 for Saturday.
                    int beginDay = (int)selectedDate.DayOfWeek;

                    int dayOffset = 0;
                    for (int i = 3; i < dt.Rows.Count; i++)
                    {
                        // Column 1 holds a weekday on the same 0 to 6 scale, and the offset is how
                        // many days after the start date that weekday falls. Example: a Wednesday
                        // start (3) and a Monday row (1) give 1 - 3 = -2, which wraps to 5.
                        dayOffset = int.Parse(dt.Rows[i][1].ToString()) - beginDay;
                        if (dayOffset < 0)
                        {
                            dayOffset += 7;
                        }
                        // Writing the offset back into the cell lets the second loop read it from
                        // the same column.
                        dt.Rows[i][1] = dayOffset;
                    }


                    for (int i = 3; i < dt.Rows.Count; i++)
                    {
                        string startText = dt.Rows[i][3].ToString();
                        string endText = dt.Rows[i][4].ToString();

                        // 檢查是否是1200格式的時間字符串
                        if (startText.Length == 3)
                        {
                            startText = startText.PadLeft(4, '0');
                        }
                        if (endText.Length == 3)
                        {
                            endText = endText.PadLeft(4, '0');
                        }

                        // 分割時間字符串
                        startHour = int.Parse(startText.Substring(0, 2));
                        startTime = int.Parse(startText.Substring(2, 2));
                        endHour = int.Parse(endText.Substring(0, 2));
                        endTime = int.Parse(endText.Substring(2, 2));

                        // 合併時間並創建新的DateTime

                        model.text = dt.Rows[i][0].ToString();
                        // Both dates are the sheet's start date plus the row's day offset. With
                        // offset 5, start 0930 and end 1130, the class runs from 09:30 to 11:30
                        // five days after the start date.
                        model.startdate = new DateTime(year, month, day, startHour, startTime, 0).AddDays(int.Parse(dt.Rows[i][1].ToString()));
                        model.enddate = new DateTime(year, month, day, endHour, endTime, 0).AddDays(int.Parse(dt.Rows[i][1].ToString()));
                        TimeSpan difference = model.enddate - model.startdate;
                        // Whole hours only: 0930 to 1100 is 1.5 hours, which is stored as 1.
                        model.rowspan = (int)difference.TotalHours;
                        model.classroom = dt.Rows[i][2].ToString();
                        model.rep_end = new DateTime(rep_end_year, rep_end_mm, rep_end_dd);
                        // A value of 7 makes the SQL loop step one week at a time.
                        model.rep_day = 7;


                        // Each row gets its own connection and transaction. A failing row is
                        // rolled back on its own, earlier rows stay committed and later rows still
                        // run, and msgreturn ends up describing the last row processed.
                        using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["host"].ConnectionString))
                        {
                            connection.Open();
                            SqlTransaction trans = connection.BeginTransaction();
                            try
                            {
                                // The loop inserts one record per week, adding @rep_day days to
                                // both dates until startdate passes rep_end. Dapper binds each
                                // @name to the HomeViewModel property of the same name.
                                var queryAdd = @"WHILE @startdate <= @rep_end
                                BEGIN
                                INSERT INTO class(text, startdate,enddate,classroom,rowspan,color) values(@text,@startdate,@enddate,@classroom,@rowspan,@color)

                                        set @startdate=DATEADD(DD, @rep_day, @startdate)
                                    set @enddate=DATEADD(DD, @rep_day, @enddate)
	                                    end";
                                // rep_end has no time part, so a class at 09:30 on the end date
                                // would be later than it. Adding a day keeps that last week.
                                model.rep_end = model.rep_end.AddDays(1);
                                model.color = "#99ccff";
                                connection.Execute(queryAdd, model, commandType: CommandType.Text, transaction: trans);
                                // c counts spreadsheet rows, not inserted records: a row that
                                // repeats over four weeks adds 1.
                                c++;
                                msgreturn.msg = c + " 筆資料加入成功"; 
                                msgreturn.states = "success";
                                trans.Commit();
                                connection.Close();
                            }
                            catch (Exception ex)
                            {
                                msgreturn.msg = ex.Message;
                                msgreturn.states = "error";
                                trans.Rollback();
                            }

                        }
                    }
                    excelReader.Close();
                    System.IO.File.Delete(path);
                    output = JsonConvert.SerializeObject(msgreturn);
                }
                else
                {
                    msgreturn.msg = "請上傳正確格式";
                    msgreturn.states = "error";
                }
            }
            catch (Exception e)
            {
                msgreturn.msg = e.Message;
                msgreturn.states = "error";
            }
            // Every path that reaches this point, including both catches, replies with whatever
            // was last written to msgreturn.
            output = JsonConvert.SerializeObject(msgreturn);
            return Json(output);
        }

        /// <summary>
        /// Carries no AdminAuthorize attribute, so the template workbook is served to any caller,
        /// with a MIME type looked up from the .xlsx extension.
        /// </summary>
        public ActionResult DownloadFile()
        {
            string fileName = Server.MapPath("~/File/example.xlsx");
            string mimeType = MimeMapping.GetMimeMapping(Path.GetFileName(fileName));
            return File(fileName, mimeType, Path.GetFileName(fileName));
        }
    }
}
