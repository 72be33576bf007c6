/*
 * Status reply: a message text plus a state string such as success, warning or error.
 */
using System.Web;

namespace ver3.Models
{
    public class ReturnMSG
    {
        public string msg { get; set; }
        public string states { get; set; }
    }
}
