/*
 * A text key and value setting, with an isProduction flag telling which environment it belongs to.
 */
using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    public class Utility
    {
        public int id { get; set; }
        public string utilityKey { get; set; }
        public string utilityValue { get; set; }
        public bool isProduction { get; set; }
    }
}
