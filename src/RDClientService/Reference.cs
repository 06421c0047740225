// Client of the provider's RDClientService web service, as a service reference generates it,
// with only the operations that the client calls. The endpoint is in App.config.
namespace DorlaDex.RDClientService
{
    using System.ServiceModel;

    /// <summary>
    /// ConfigurationName ties this contract to its endpoint in App.config, and each Action string
    /// must match an operation of the service.
    /// </summary>
    [ServiceContract(Namespace = "http://tempuri.org/", ConfigurationName = "RDClientService.RDClientServiceSoap")]
    public interface RDClientServiceSoap
    {
        [OperationContract(Action = "http://tempuri.org/HelloSvc", ReplyAction = "*")]
        string HelloSvc();
        [OperationContract(Action = "http://tempuri.org/getDomainProfileImage", ReplyAction = "*")]
        string getDomainProfileImage(string hostName);
        [OperationContract(Action = "http://tempuri.org/getDomain", ReplyAction = "*")]
        string getDomain(string hostName);
        [OperationContract(Action = "http://tempuri.org/getClientIP", ReplyAction = "*")]
        string getClientIP();
        /// <summary>
        /// Like every void operation here, this is request-reply, not one-way. The fourteen
        /// arguments travel by position, and all but the two uptimes are strings, so swapping two
        /// string arguments still compiles and sends the values in the wrong fields.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/logOSInfo", ReplyAction = "*")]
        void logOSInfo(string osName, string rdcVersion, string screenRes, string officeVersion, string lyncVdiPlugin, string networkType, string localIp, string gateway, string hostName, string externalIp, string clientVersion, long hostUpTime, long clientUpTime, string printer);
    }

    public partial class RDClientServiceSoapClient : ClientBase<RDClientServiceSoap>, RDClientServiceSoap
    {
        /// <summary>
        /// Parameterless, so the endpoint comes from configuration, and construction throws if no
        /// endpoint for this contract is configured.
        /// </summary>
        public RDClientServiceSoapClient() { }

        /// <summary>
        /// Each call opens the channel on first use and blocks until the reply. SOAP faults and
        /// transport errors come back as exceptions and leave the client unusable once its channel
        /// has faulted.
        /// </summary>
        public string HelloSvc() { return base.Channel.HelloSvc(); }
        public string getDomainProfileImage(string hostName) { return base.Channel.getDomainProfileImage(hostName); }
        public string getDomain(string hostName) { return base.Channel.getDomain(hostName); }
        public string getClientIP() { return base.Channel.getClientIP(); }
        public void logOSInfo(string osName, string rdcVersion, string screenRes, string officeVersion, string lyncVdiPlugin, string networkType, string localIp, string gateway, string hostName, string externalIp, string clientVersion, long hostUpTime, long clientUpTime, string printer)
        {
            base.Channel.logOSInfo(osName, rdcVersion, screenRes, officeVersion, lyncVdiPlugin, networkType, localIp, gateway, hostName, externalIp, clientVersion, hostUpTime, clientUpTime, printer);
        }
    }
}
