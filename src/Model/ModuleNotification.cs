/*
 * Plain data holder for one notification: a subject, a body and a priority, tagged with a module
 * name and a date.
 */
using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    public class ModuleNotification
    {
        public string module_name { get; set; }
        public string subject { get; set; }
        public string body { get; set; }
        public int priority { get; set; }
        public DateTime date { get; set; }
    }
}
