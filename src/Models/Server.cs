/*
 * Holds a host name and its domain as two settable strings.
 */
namespace DorlaDex.Models
{
    public class Server
    {
        public string HostName { get; set; }
        public string Domain { get; set; }
    }
}
