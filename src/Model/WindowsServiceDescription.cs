/*
 * One service entry: its name and status as text, creation and processing times, a priority, and
 * an integer srv_TreatedBy.
 */
using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    public class WindowsServiceDescription
    {
        public int id { get; set; }
        public string srv_name { get; set; }
        public string srv_status { get; set; }
        public DateTime srv_dateCreated { get; set; }
        public DateTime srv_dateProcessed { get; set; }
        public int srv_TreatedBy { get; set; }
        public int priority { get; set; }
    }
}
