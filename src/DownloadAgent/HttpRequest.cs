/*
 * Sends a single GET, POST or HEAD request and holds the whole answer in memory. HttpRequest
 * collects headers in a dictionary, turns any Range header into the request's own range calls and
 * sets the other headers directly. It then wraps the response in HttpRequestResult, which copies
 * the body into a memory stream at once and can return it as a new stream or as decoded text. The
 * result owns the response and must be disposed to close it.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;

using System.Linq;
using System.Text;

namespace DownloadAgent
{
    public class HttpRequestResult : IDisposable
    {
        /// <summary>
        /// The whole body is read here, so later reads never touch the network; if the copy fails,
        /// the response is closed before the error passes on.
        /// </summary>
        public HttpRequestResult(HttpWebResponse response)
        {
            Response = response;
            ResponseMemoryStream = new MemoryStream();

            Stream responseStream = Response.GetResponseStream();
            try
            {
                responseStream.CopyTo(ResponseMemoryStream);
            }
            catch
            {
                Response.Close();
                throw;
            }
        }

        public void Dispose()
        {
            Response.Close();
            Response.Dispose();

            ResponseMemoryStream.Dispose();
        }

        /// <summary>
        /// Returns a new stream, rewound to 0, that the caller owns and must dispose. The inner
        /// stream is rewound first because the constructor's copy leaves its position at the end.
        /// </summary>
        public MemoryStream ResultAsMemoryStream()
        {
            MemoryStream ms = new MemoryStream();

            ResponseMemoryStream.Seek(0, SeekOrigin.Begin);
            ResponseMemoryStream.CopyTo(ms);
            ms.Seek(0, SeekOrigin.Begin);

            return ms;
        }

        public string ResultAsString()
        {
            System.Text.Encoding encoding = System.Text.Encoding.UTF8;
            
            try
            {
                encoding = System.Text.Encoding.GetEncoding(Response.CharacterSet);
            }
            catch
            {
                // no or an unknown character set: UTF-8 stays
            }

            // Reads the raw buffer only up to Length, since GetBuffer can return more bytes than
            // were written.
            return encoding.GetString(this.ResponseMemoryStream.GetBuffer(), 0, (int)this.ResponseMemoryStream.Length);
        }

        public HttpWebResponse Response { get; protected set; }
        protected MemoryStream ResponseMemoryStream { get; set; }
    }

    public static class RequestMethodExtension
    {
        public static string ToStringExt(this HttpRequest.RequestMethodType method)
        {
            switch (method)
            {
                case HttpRequest.RequestMethodType.Get: return "GET"; 
                case HttpRequest.RequestMethodType.Post: return "POST"; 
                case HttpRequest.RequestMethodType.Head: return "HEAD";
                default:
                    // Reached only for a value cast from an integer outside the three named
                    // members.
                    throw new ArgumentOutOfRangeException("Unknown parameter: " + method.ToString());
            }
        }
    }

    public class HttpRequest
    {
        public enum RequestMethodType { Get, Post, Head }; 

        public HttpRequest()
        {
            OriginalRequestHeaders = new Dictionary<string, string>();
            MethodType = RequestMethodType.Get;
        }

        /// <summary>
        /// Headers other than Range go through Headers.Set, because HttpWebRequest refuses to set
        /// Range that way; Range values are parsed and passed to AddRange instead. GetResponse
        /// throws a WebException for error status codes.
        /// </summary>
        public HttpRequestResult Request(string uri)
        {
            HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(uri);

            foreach (string key in OriginalRequestHeaders.Keys)
            {
                if (key.ToLower() == "range")
                {
                    /*
                     * http://tools.ietf.org/html/rfc2616#section-14.35
                     * Range = "Range" ":" ranges-specifier
                     * ranges-specifier = byte-ranges-specifier
                     * byte-ranges-specifier = bytes-unit "=" byte-range-set
                     * bytes-unit = "bytes"
                     * byte-range-set = 1#( byte-range-spec | suffix-byte-range-spec )
                     * byte-range-spec = first-byte-pos "-" [last-byte-pos]
                     * first-byte-pos = 1*DIGIT
                     * last-byte-pos = 1*DIGIT
                     * suffix-byte-range-spec = "-" suffix-length
                     * suffix-length = 1*DIGIT
                     * */
                    
                    string paramValue = OriginalRequestHeaders[key].Trim().ToLower();
                    // Removing every space lets "bytes = 0 - 99" parse as "bytes=0-99".
                    paramValue = String.Join("", paramValue.Split(' '));
                    if (paramValue.Substring(0, 6) == "bytes=")
                    {
                        string[] values = paramValue.Substring(6).Split(',');
                        foreach (var val in values)
                        {
                            string[] range = val.Split('-');
                            // An entry with no dash cannot be a range, so it is skipped.
                            if (range.Count() == 1)
                                continue;

                            long start;
                            long end;
                            bool startValid = Int64.TryParse(range[0], out start);
                            bool endValid = Int64.TryParse(range[1], out end);

                            if (startValid)
                            {
                                if (endValid)
                                {
                                    // For example, "bytes=0-99,200-" adds the range 0 to 99 here,
                                    // then, through the next branch, an open range from 200 to the
                                    // end.
                                    webRequest.AddRange(start, end);
                                }
                                else if (range[1] == "")
                                {
                                    webRequest.AddRange(start);
                                }
                            }
                            else if (range[0] == "")
                            {
                                if (endValid)
                                {
                                    // A suffix such as "-500" asks for the last 500 bytes;
                                    // AddRange takes that as a negative value.
                                    end = -end;
                                    webRequest.AddRange(end);
                                }
                            }
                        }
                    }
                }
                else
                {
                    webRequest.Headers.Set(key, OriginalRequestHeaders[key]);
                }
            }
            // For HEAD the server sends no body, so the result holds an empty stream.
            webRequest.Method = MethodType.ToStringExt();

            HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
            return new HttpRequestResult(response);
        }

        public Dictionary<string, string> OriginalRequestHeaders { get; protected set; }
        public RequestMethodType MethodType { get; set; }
    }
}
