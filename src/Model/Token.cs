/*
 * Token answer laid out as the fields of its JSON; every field is a string, so lifetimes such as
 * expires_in are held as text.
 */
using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    public class Token
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public string expires_in { get; set; }
        public string refresh_Token { get; set; }
        public string scope { get; set; }
        public string consented_on { get; set; }
        public string refresh_token_expires_in { get; set; }
    }
}
