/*
 * Holds both sides of one HTTP call: URL, method, content type, body and headers for the request,
 * and response and httpStatus, both as text, for its result.
 */
using System;
using System.Collections.Generic;

namespace elriDor.Model
{
    public class RestAPIRequest
    {
        public string URL { get; set; }
        public string methodType { get; set; }
        public string contentType { get; set; }
        public string body { get; set; }
        public Dictionary<string, string> headers { get; set; }
        public bool requireAuthorization { get; set; }
        public string response { get; set; }
        public string httpStatus { get; set; }
    }
}
