/*
 * A WCF contract exposes one HTTP GET operation, status, which the implementing class answers with
 * a fixed string; a static method returns a fixed address string.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace DownloadAgentHandler
{
    [ServiceContract]
    public interface IDummyAgent
    {
        [OperationContract]
        [WebGet]
        string status();


    }

    public class DummyAgent : IDummyAgent
    {
        public DummyAgent()
        {
        }
        
        public string status()
        {
            return "Called: DummyAgent.status";
        }
        public static string DownloadAgentBaseAddress()
        {
            return "Dummy";
        }
    }


}
