/*
 * A class schedule entry. FileUploadController fills text, both times, classroom, rowspan,
 * rep_end, rep_day and color, and Dapper binds them to SQL parameters of the same names.
 */
using System;
using System.Web;

namespace ver3.Models
{
    public class HomeViewModel
    {
        public string id { get; set; }
        public string text { get; set; }
        public DateTime startdate { get; set; }
        public DateTime enddate { get; set; }
        public string classroom { get; set; }
        public int rowspan { get; set; }
        public bool repeat { get; set; }
        public DateTime rep_end { get; set; }
        public int rep_day { get; set; }
        public string color { get; set; }
        public bool Multiplex { get; set; }
        public string oldData { get; set; }
    }
}
