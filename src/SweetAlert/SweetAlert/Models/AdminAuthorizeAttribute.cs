/*
 * Action filter that lets a request through only when the session's AdminUserID names a user found
 * in user_table. Otherwise it redirects to Home/login before the action runs. The username is read
 * from column 1 of the first matching row, all spaces are removed, including the padding from the
 * NChar column, and it is then compared exactly with the session value.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace ver3.Models
{
    public class AdminAuthorizeAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            bool isLogin = false;
            string uid = "";
            // A missing session key leaves uid empty, which skips the database check entirely.
            if (filterContext.HttpContext.Session["AdminUserID"] != null)
            {
                uid = Convert.ToString(filterContext.HttpContext.Session["AdminUserID"]);
            }
            if (!string.IsNullOrEmpty(uid))
            {
                try
                {
                    using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["host"].ConnectionString))
                    {
                        connection.Open();
                        DataTable dtRecord = new DataTable();
                        SqlCommand sqlComm = new SqlCommand("SELECT * FROM user_table where username=@username", connection);
                        sqlComm.Parameters.Add("username", SqlDbType.NChar);
                        sqlComm.Parameters["username"].Value = uid;

                        SqlDataAdapter sda = new SqlDataAdapter(sqlComm);
                        sda.Fill(dtRecord);
                        // When no user matches, Rows[0] throws.
                        string username = dtRecord.Rows[0][1].ToString().Replace(" ", "");
                        if (uid == username)
                        {
                            isLogin = true;
                        }
                        connection.Close();
                    }
                }
                catch (Exception) { }
            }

            if (!isLogin)
            {
                filterContext.Result = new RedirectToRouteResult(
                    new RouteValueDictionary{{"controller", "Home"},{"action", "login"}});
                return;
            }

        }
    }
}
