/*
 * A list of sd_time entries, each pairing a room with start and end times stored as strings.
 */
using System.Collections.Generic;
using System.Web;

namespace ver3.Models
{
    public class roomModel
    {
        public List<sd_time> time_get { get; set; }
    }

    public class sd_time
    {
        public string room { get; set; }
        public string starttime { get; set; }
        public string endtime { get; set; }
    }
}
