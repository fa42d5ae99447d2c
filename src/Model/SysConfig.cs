/*
 * Alert recipients, with the mobile numbers and the emails each held in one string.
 */
using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    public class SysConfig
    {
        public int ID { get; set; }
        public string mobileNbrsToAlert { get; set; }
        public string emailsToAlert { get; set; }
    }
}
