// Client of the provider's PwdService web service, as a service reference generates it,
// with only the operations that the client calls. The endpoint is in App.config.
namespace DorlaDex.PwdService
{
    using System.ServiceModel;

    /// <summary>
    /// ConfigurationName must equal the contract attribute of the App.config endpoint for the
    /// parameterless client to find it. Namespace and each Action go into the SOAP messages and
    /// must match what the service dispatches on.
    /// </summary>
    [ServiceContract(Namespace = "http://tempuri.org/", ConfigurationName = "PwdService.PwdServiceSoap")]
    public interface PwdServiceSoap
    {
        /// <summary>
        /// ReplyAction "*" keeps the client from requiring a particular action on the reply.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/resetPassWord", ReplyAction = "*")]
        string[] resetPassWord(string userName, string domain);
        [OperationContract(Action = "http://tempuri.org/unlockAccount", ReplyAction = "*")]
        string[] unlockAccount(string userName, string domain);
        /// <summary>
        /// Although it returns nothing, this operation is not one-way, so the caller still blocks
        /// until the service answers.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/setStatusAndResult", ReplyAction = "*")]
        void setStatusAndResult(string userName, string pin, string status, string result);
        [OperationContract(Action = "http://tempuri.org/confirmPinCode", ReplyAction = "*")]
        string confirmPinCode(string userName, string pin);
        [OperationContract(Action = "http://tempuri.org/getPassword", ReplyAction = "*")]
        string getPassword(string userName, string pin);
        [OperationContract(Action = "http://tempuri.org/changePassword", ReplyAction = "*")]
        string changePassword(string userName, string oldPassword, string newPassword);
    }

    public partial class PwdServiceSoapClient : ClientBase<PwdServiceSoap>, PwdServiceSoap
    {
        /// <summary>
        /// With no arguments, ClientBase reads the endpoint for this contract from the
        /// configuration and throws if none is there.
        /// </summary>
        public PwdServiceSoapClient() { }

        /// <summary>
        /// Channel is created on the first call, and each method blocks until the reply comes.
        /// Faults and network errors arrive as exceptions, and once the channel has faulted the
        /// client can't make further calls.
        /// </summary>
        public string[] resetPassWord(string userName, string domain) { return base.Channel.resetPassWord(userName, domain); }
        public string[] unlockAccount(string userName, string domain) { return base.Channel.unlockAccount(userName, domain); }
        public void setStatusAndResult(string userName, string pin, string status, string result) { base.Channel.setStatusAndResult(userName, pin, status, result); }
        public string confirmPinCode(string userName, string pin) { return base.Channel.confirmPinCode(userName, pin); }
        public string getPassword(string userName, string pin) { return base.Channel.getPassword(userName, pin); }
        public string changePassword(string userName, string oldPassword, string newPassword) { return base.Channel.changePassword(userName, oldPassword, newPassword); }
    }
}
