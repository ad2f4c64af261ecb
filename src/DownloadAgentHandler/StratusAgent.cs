/*
 * Serves asset requests over a web endpoint. A server name, asset id and file name become a cache
 * key, a cache folder and a source URL, which are passed to a single cache manager shared by all
 * instances. Startup creates that manager and loads settings, which set its size limit, register
 * the cached assets found on disk and connect to the local server's share. Request values are
 * checked so that none can leave its path segment, and failures become HTTP status codes with the
 * error text as the body.
 */
using System;
using System.Text;

using DownloadAgentUtilities;

namespace DownloadAgentHandler
{
    public class StratusAgent : IStratusAgent
    {
        /// <summary>
        /// Replaced as a whole by UpdateSettings; the other helpers read whichever instance is
        /// current.
        /// </summary>
        private static StratusAgentSettings settings = new StratusAgentSettings();
        private static DownloadAgent.CacheManager s_CacheManager = null;

        public static string DownloadAgentBaseAddress()
        {
            return "Stratus";
        }

        public static void DownloadAgentStartup()
        {
            DownloadAgent.Logger.WriteInformation("StratusAgent.DownloadAgentStartup:");

            // Created before UpdateSettings, which sets its cache limit and adds assets to it.
            s_CacheManager = new DownloadAgent.CacheManager(4, 100 * 1024 * 1024);

            StratusAgent.UpdateSettings();
        }

        public static void DownloadAgentShutdown()
        {
            DownloadAgent.Logger.WriteInformation("StratusAgent.DownloadAgentShutdown:");

            s_CacheManager.Dispose();
            s_CacheManager = null;
        }

        public static string MakeAssetId(string server, string guid)
        {
            // For example, server "srv" and id "abc" give the key "srv:abc".
            return server + ":" + guid;
        }

        public static string MakeCacheDirPath(string server, string guid)
        {
            // An empty result means no storage path is set; in that case UpdateSettings also sets
            // the cache limit to 0.
            if (settings.storagePath.Length > 0)
                return System.IO.Path.Combine(settings.storagePath, server, guid);
            else
                return "";
        }

        public static string MakeURL(string server, string guid, string name)
        {
            if (server.ToLower() == settings.LocalServer.ToLower())
                return System.IO.Path.Combine("file://" + @"\\" + server + @"\proxy", guid, name);
            else
                return "http://" + server + "/proxy/" + guid + "/" + name;
        }

        private static void UpdateSettings()
        {
            lock (settings)
                settings = StratusAgentSettingsIO.LoadSettings();

            if (settings.storagePath.Length <=0 )
            {
                s_CacheManager.LimitCacheSize = 0;
            }
            else
            {
                if (settings.storagePath.Length > 0)
                {
                    s_CacheManager.LimitCacheSize = settings.storageSize;

                    if (!System.IO.Directory.Exists(settings.storagePath))
                    {
                        System.IO.Directory.CreateDirectory(settings.storagePath);
                    }
                    else
                    {
                        // Existing folders are read as storage\server\id, the layout
                        // MakeCacheDirPath builds, and each one is registered under the key
                        // MakeAssetId gives.
                        string[] serverDirs = System.IO.Directory.GetDirectories(settings.storagePath);
                        foreach (string serverDir in serverDirs)
                        {
                            string server = System.IO.Path.GetFileName(serverDir);
                            string[] assetDirs = System.IO.Directory.GetDirectories(serverDir);
                            foreach (string assetDir in assetDirs)
                            {
                                string guid = System.IO.Path.GetFileName(assetDir);

                                string assetId = MakeAssetId(server, guid);
                                string cacheDirPath = MakeCacheDirPath(server, guid);
                                s_CacheManager.AddAsset(assetId, cacheDirPath);
                            }
                        }
                    }
                }
            }

            if (settings.LocalServer.Length > 0)
            {
                // Connecting here lets the file URLs built for the local server open.
                DownloadAgent.Utility.WNetAddConnection2(@"\\" + settings.LocalServer + @"\proxy", "PASSWORD_PLACEHOLDER", "USER_PLACEHOLDER");
            }
        }






        /// <summary>
        /// Rejects null, "." and "..", any slash or backslash, and rooted values, because each
        /// value becomes one segment of a cache path or URL; a value such as "..\x" throws.
        /// </summary>
        private static void CheckPathSegment(string value, string paramName)
        {
            if (value == null)
                throw new ArgumentNullException(paramName);

            if (value == "." || value == ".." ||
                value.IndexOfAny(new char[] { '\\', '/' }) >= 0 ||
                System.IO.Path.IsPathRooted(value))
                throw new ArgumentException("Invalid value: " + value, paramName);
        }

        private static void CheckRequestParameters(string server, string guid, string name)
        {
            CheckPathSegment(server, "server");
            CheckPathSegment(guid, "guid");
            CheckPathSegment(name, "name");
        }

        public void Invoke_Flush()
        {
            s_CacheManager.Flush();
        }

        public long Invoke_Head(string server, string guid, long ByteIn, long ByteOut, string name, string cache_token, bool nocache)
        {
            CheckRequestParameters(server, guid, name);

            string assetId = MakeAssetId(server, guid);
            string cacheDirPath = MakeCacheDirPath(server, guid);

            string httpUrl = MakeURL(server, guid, name);

            // The cache manager chooses between the cache and the source; this method only builds
            // its arguments.
            return s_CacheManager.Head(assetId, cacheDirPath, name, httpUrl, ByteIn, ByteOut, cache_token, nocache);
        }

        public System.IO.MemoryStream Invoke_Read(string server, string guid, long ByteIn, long ByteOut, string name, string cache_token, bool nocache)
        {
            CheckRequestParameters(server, guid, name);

            string assetId = MakeAssetId(server, guid);
            string cacheDirPath = MakeCacheDirPath(server, guid);

            string httpUrl = MakeURL(server, guid, name);

            return s_CacheManager.Read(assetId, cacheDirPath, name, httpUrl, ByteIn, ByteOut, cache_token, nocache);
        }

        public string status()
        {
            return "Called: StratusAgent.status";
        }

        public System.IO.Stream asset(string server, string guid, long ByteIn, long ByteOut, string name, string cache_token, bool nocache)
        {
            try
            {
                string method = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.Method;

                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.ContentType = "application/octet-stream";

                // GET returns the data stream. HEAD returns no body but sets Content-Length and,
                // when the length is positive, a Content-Range whose total comes from a second,
                // whole-file head call.
                if (method == "GET")
                {
                    return Invoke_Read(server, guid, ByteIn, ByteOut, name, cache_token, nocache);
                }
                else if (method == "HEAD")
                {
                    long contentLength = Invoke_Head(server, guid, ByteIn, ByteOut, name, cache_token, nocache);
                    System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.ContentLength = contentLength;
                    if(contentLength > 0)
                        System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.Headers.Add("Content-Range", "bytes " + ByteIn.ToString() + "-" + (ByteIn + contentLength - 1).ToString() + "/" + Invoke_Head(server, guid, 0, -1, name, cache_token, nocache).ToString());
                    return null;
                }
                else
                {
                    throw new System.Net.WebException("Invalid request method.", System.Net.WebExceptionStatus.ServerProtocolViolation);
                }
            }
            catch (System.Exception ex)
            {
                string message = ex.ToString();
                DownloadAgent.Logger.WriteException(ex);

                // A WebException that carries an HTTP response passes that status on, and one
                // without a response gives 500. A missing file gives 404, denied access gives 401
                // and anything else gives 500. The body is then the exception text as UTF-8 plain
                // text.
                if (ex is System.Net.WebException)
                {
                    System.Net.WebException webException = ex as System.Net.WebException;
                    System.Net.HttpWebResponse webResponse = webException.Response as System.Net.HttpWebResponse;
                    System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = webResponse != null ? webResponse.StatusCode : System.Net.HttpStatusCode.InternalServerError;
                }
                else if (ex is System.IO.FileNotFoundException)
                {
                    System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NotFound;
                }
                else if (ex is System.UnauthorizedAccessException)
                {
                    System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Unauthorized;
                }
                else
                {
                    System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                }

                System.IO.MemoryStream ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(message));
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.ContentType = "text/plain; charset=\"UTF-8\"";
                return ms;
            }
        }

        public System.IO.Stream current_settings()
        {
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(StratusAgentSettings));

            try
            {
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                // Serializes whichever settings instance is current; a failure returns null
                // instead of raising an error.
                serializer.Serialize(ms, settings);
                // Rewinds so the caller reads the XML from the start.
                ms.Position = 0;
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.ContentType = "text/xml; charset=\"UTF-8\"";
                return ms;
            }
            catch
            {
                return null;
            }
        }

        public void delete_cache()
        {
            // Removes all cached data through the shared manager.
            s_CacheManager.ClearAllCache();
        }
    }
}
