/*
 * One account row: a description, an account number, a decimal balance, a text status and the time
 * it last changed.
 */
using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    public class SysAccount
    {
        public int id { get; set; }
        public string Description { get; set; }
        public string AccountNo { get; set; }
        public decimal Balance { get; set; }
        public string Status { get; set; }
        public DateTime DateChanged { get; set; }
    }
}
