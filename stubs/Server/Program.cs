// Stand-in for the provider's servers, which can't be had here: the RDClientService and PwdService SOAP web
// services (WCF, http://localhost:8731/) and the RD Web server (HttpListener, http://localhost:8732/), over the
// small user directory in directory.json. The pins it "sends by SMS" and what it is told are printed on its console.
using DorlaDex.PwdService;
using DorlaDex.RDClientService;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml.Linq;

namespace DorlaDex.StandIn
{
    public class Account { public string User, Domain, Password, Phone; public bool Locked; public string[] Apps; }
    public class UserDirectory { public Dictionary<string, string[]> Hosts; public List<Account> Users; } // host: domain, profile image

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class Services : RDClientServiceSoap, PwdServiceSoap
    {
        private class PinRequest { public string Pin; public bool Unlock, Confirmed; public DateTime At = DateTime.Now; }

        private readonly UserDirectory _directory;
        private readonly Dictionary<string, PinRequest> _requests = new Dictionary<string, PinRequest>();
        private readonly Random _random = new Random();

        public Services(UserDirectory directory) { _directory = directory; }

        private Account find(string user, string domain = null)
        {
            return _directory.Users.FirstOrDefault(a => a.User.Equals(user.Trim(), StringComparison.OrdinalIgnoreCase) && (domain == null || a.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase)));
        }

        private string host(string hostName, int field)
        {
            string[] host;
            return _directory.Hosts.TryGetValue(hostName.ToLower(), out host) ? host[field] : "";
        }

        public string HelloSvc() { return "Hello Client!"; }
        public string getDomain(string hostName) { return host(hostName, 0); }
        public string getDomainProfileImage(string hostName) { return host(hostName, 1); }

        public string getClientIP()
        {
            return ((RemoteEndpointMessageProperty)OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name]).Address;
        }

        public void logOSInfo(string osName, string rdcVersion, string screenRes, string officeVersion, string lyncVdiPlugin, string networkType, string localIp, string gateway, string hostName, string externalIp, string clientVersion, long hostUpTime, long clientUpTime, string printer)
        {
            Console.WriteLine("logOSInfo: " + String.Join(" | ", osName, rdcVersion, screenRes, officeVersion, lyncVdiPlugin, networkType, localIp, gateway, hostName, externalIp, clientVersion, TimeSpan.FromTicks(hostUpTime), TimeSpan.FromTicks(clientUpTime), printer));
        }

        public void setStatusAndResult(string userName, string pin, string status, string result)
        {
            Console.WriteLine("setStatusAndResult: " + String.Join(" ", userName, pin, status, result));
        }

        private string[] sendPin(string user, string domain, bool unlock, string sent)
        {
            Account account = find(user, domain);
            if (account == null) return new[] { "UNKNOWN", "" };
            if (String.IsNullOrEmpty(account.Phone)) return new[] { "NOPHONE", "" };
            PinRequest request = _requests[account.User] = new PinRequest { Pin = _random.Next(100000, 1000000).ToString(), Unlock = unlock };
            Console.WriteLine("SMS to " + account.Phone + " (" + account.User + "): your pin is " + request.Pin);
            return new[] { sent, Guid.NewGuid().ToString("N") };
        }

        public string[] resetPassWord(string userName, string domain) { return sendPin(userName, domain, false, "SENT"); }
        public string[] unlockAccount(string userName, string domain) { return sendPin(userName, domain, true, "UNLOCK-SENT"); }

        private PinRequest request(Account account, string pin)
        {
            PinRequest request;
            return account != null && _requests.TryGetValue(account.User, out request) && request.Pin == pin.Trim() ? request : null;
        }

        public string confirmPinCode(string userName, string pin)
        {
            Account account = find(userName);
            PinRequest request = this.request(account, pin);
            if (request == null) return "INVALIDPIN";
            request.Confirmed = true;
            if (request.Unlock)
            {
                account.Locked = false;
                _requests.Remove(account.User);
            }
            return "CONFIRMED";
        }

        public string getPassword(string userName, string pin)
        {
            Account account = find(userName);
            PinRequest request = this.request(account, pin);
            bool late = request != null && DateTime.Now - request.At > TimeSpan.FromMinutes(2);
            if (request == null || request.Unlock || !request.Confirmed && !late) return "";
            _requests.Remove(account.User);
            return late ? "TIMEOUT" : account.Password = "Tmp-" + _random.Next(100000, 1000000);
        }

        public string changePassword(string userName, string oldPassword, string newPassword)
        {
            Account account = find(userName);
            if (account == null) return "UNKNOWN";
            if (account.Password != oldPassword || String.IsNullOrEmpty(newPassword)) return "INVALIDPASSWORD";
            account.Password = newPassword;
            return "CHANGED";
        }
    }

    public static class Program
    {
        // The RD Web server: answers every page, and the feed of the remote apps of an unlocked user whose domain credentials match.
        private static void serveRDWeb(HttpListenerContext context, UserDirectory directory)
        {
            string body = "<html><body>RD Web Access</body></html>", authorization = context.Request.Headers["Authorization"] ?? "";
            if (context.Request.Url.AbsolutePath.Equals("/RDWeb/Feed/webfeed.aspx", StringComparison.OrdinalIgnoreCase))
            {
                string login = authorization.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))) : "";
                Account account = directory.Users.FirstOrDefault(a => !a.Locked && login.Equals(a.Domain + "\\" + a.User + ":" + a.Password, StringComparison.OrdinalIgnoreCase) && login.EndsWith(a.Password, StringComparison.Ordinal));
                body = account == null ? "" : new XElement("ResourceCollection", new XElement("Resources", account.Apps.Select(a => new XElement("Resource", new XAttribute("Title", a))))).ToString();
                if (account == null)
                {
                    context.Response.StatusCode = 401;
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"RDWeb\"");
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public static void Main()
        {
            UserDirectory directory = JsonConvert.DeserializeObject<UserDirectory>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory.json")));
            ServiceHost services = new ServiceHost(new Services(directory), new Uri("http://localhost:8731/"));
            services.AddServiceEndpoint(typeof(RDClientServiceSoap), new BasicHttpBinding(), "RDClientService.asmx");
            services.AddServiceEndpoint(typeof(PwdServiceSoap), new BasicHttpBinding(), "PwdService.asmx");
            services.Open();
            HttpListener web = new HttpListener();
            web.Prefixes.Add("http://localhost:8732/");
            web.Start();
            Console.WriteLine("Stand-in ready: web services on http://localhost:8731/, RD Web on http://localhost:8732/");
            while (true) serveRDWeb(web.GetContext(), directory);
        }
    }
}
