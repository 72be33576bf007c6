/*
 * An entry with an integer id, a DateTime start and end, a classroom and a selection flag.
 */
using System;

namespace ver3.Models
{
    public class Item1
    {
        public int id { get; set; }
        public string text { get; set; }
        public DateTime startdate { get; set; }
        public DateTime enddate { get; set; }
        public string classroom { get; set; }
        public bool IsSelected { get; set; }
    }
}
