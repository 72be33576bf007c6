/*
 * A username and password pair held by the class named login.
 */
using System.Web;

namespace ver3.Models
{
    public class login
    {
        public string username { get; set; }
        public string password { get; set; }
    }
}
