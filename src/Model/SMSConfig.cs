/*
 * Settings for sending SMS messages: a sender, a sender ID, and a username and password, all as
 * strings.
 */
using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    public class SMSConfig
    {
        public int ID { get; set; }
        public string SMSSender { get; set; }
        public string SMSSenderID { get; set; }
        public string SMSUsername { get; set; }
        public string SMSPassword { get; set; }
    }
}
