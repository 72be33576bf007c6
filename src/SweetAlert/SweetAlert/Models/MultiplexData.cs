/*
 * Holds a class entry's new text, times, classroom and rowspan next to its old text, start date
 * and classroom.
 */
using System;
using System.Web;

namespace ver3.Models
{
    public class MultiplexData
    {
        public string text { get; set; }
        public DateTime startdate { get; set; }
        public DateTime enddate { get; set; }
        public string classroom { get; set; }
        public int rowspan { get; set; }
        public string oldtext { get; set; }
        public DateTime oldstartdate { get; set; }
        public string oldclassroom { get; set; }
    }
}
