/*
 * Entry fields, id and dates included, are all held as strings here, along with a color and a
 * date.
 */
namespace ver3.Models
{
    public class editModel
    {
        public string id { get; set; }
        public string text { get; set; }
        public string startdate { get; set; }
        public string enddate { get; set; }
        public string classroom { get; set; }
        public string color { get; set; }
        public string date { get; set; }
    }
}
