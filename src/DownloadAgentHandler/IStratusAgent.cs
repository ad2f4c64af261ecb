/*
 * WCF REST contract. status and current_settings answer GET, and delete_cache answers DELETE on
 * "cache". asset accepts any method, taking server and guid from the path and the offsets, name,
 * cache token and nocache flag from the query.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;

namespace DownloadAgentHandler
{
    [ServiceContract]
    public interface IStratusAgent
    {
        [OperationContract, WebGet]
        string status();

        [OperationContract, WebInvoke(Method = "*", UriTemplate = "asset/{server}/{guid}/?in={ByteIn}&out={ByteOut}&name={name}&cache_token={cache_token}&nocache={nocache}")]
        Stream asset(string server, string guid, long ByteIn, long ByteOut, string name, string cache_token, bool nocache);

        [OperationContract, WebGet]
        Stream current_settings();

        [OperationContract, WebInvoke(Method = "DELETE", UriTemplate = "cache")]
        void delete_cache();
    }
}
