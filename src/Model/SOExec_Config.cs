/*
 * Holds timing settings as plain properties: five integer delays, a minutes count, an auto-switch
 * flag, and several times and a day kept as strings.
 */
using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    public class SOExec_Config
    {
        public int id { get; set; }
        public int srv_EOBDMsTimeDelay { get; set; }
        public int srv_RTMsTimeDelay { get; set; }
        public int srv_ScheduledMsTimeDelay { get; set; }
        public int srv_RecMsTimeDelay { get; set; }
        public int srv_EOWMsTimeDelay { get; set; }
        public DateTime dateCreated { get; set; }
        public DateTime dateTreated { get; set; }
        public int srv_minutesToNotifyMaintenance { get; set; }
        public bool srv_autoSwitch { get; set; }
        /// <summary>
        /// EOBDTime, EOWTime, ScheduledTime, ExtTrsfTime and EOWDay are text, so their format is
        /// whatever the source supplies and any parsing happens where they are read.
        /// </summary>
        public string EOBDTime { get; set; }
        public string EOWTime { get; set; }
        public string ScheduledTime { get; set; }
        public string ExtTrsfTime { get; set; }
        public string EOWDay { get; set; }
        public string ContactPhoneNumber { get; set; }
    }
}
