/*
 * Text and classroom, with a DateTime start and a date that is held only as a string.
 */
using System;

namespace ver3.Models
{
    public class oldData
    {
        public string text { get; set; }
        public DateTime startdate { get; set; }
        public string date { get; set; }
        public string classroom { get; set; }
    }
}
