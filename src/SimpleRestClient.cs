/*
 * Wraps System.Net.WebClient for one-shot HTTP calls that return the response body as a string.
 * Each method builds its own client and disposes it, so calls share no state. Get can send Basic
 * credentials, Post sends raw bytes, and PostForm URL-encodes a dictionary and also returns the
 * body of an error reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace RENRITIA.Library
{
    /// <summary>
    /// Plain HTTP calls that return the response body.
    /// </summary>
    public static class SimpleRestClient
    {
        public static string Get(string url, string user, string password)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                // Credentials go out only when user is non-empty, as Base64 of the UTF-8
                // "user:password"; user "a" with password "b" gives "Basic YTpi".
                if (!string.IsNullOrEmpty(user))
                    client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
                return client.DownloadString(url);
            }
        }

        public static string Post(string url, byte[] data)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "text/plain";
                // The reply bytes are decoded as UTF-8, whatever charset the server declares.
                return Encoding.UTF8.GetString(client.UploadData(url, "POST", data));
            }
        }

        public static string PostForm(string url, Dictionary<string, string> fields)
        {
            // Keys and values are percent-escaped, and a null value is sent empty, so {"a b":
            // null} gives "a%20b=". An empty dictionary posts an empty body.
            var form = string.Join("&", fields.Select(a => Uri.EscapeDataString(a.Key) + "=" + Uri.EscapeDataString(a.Value ?? "")));
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // Only WebExceptions that carry a response are caught; a failure without one, such
                // as an unreachable host, still throws.
                try
                {
                    return Encoding.UTF8.GetString(client.UploadData(url, "POST", Encoding.UTF8.GetBytes(form)));
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    // A refusal (e.g. a token server's 400) carries its answer in the body.
                    using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                        return reader.ReadToEnd();
                }
            }
        }
    }
}
