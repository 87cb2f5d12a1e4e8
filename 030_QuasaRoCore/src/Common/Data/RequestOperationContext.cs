/*
 * Plain holder for who made a request and from where, plus an optional consent user and
 * description.
 */
namespace QuasaRo.Core.Common.Data
{
    public class RequestOperationContext
    {
        public string Username { get; set; }

        public string ClientIp { get; set; }

        public int? ConsentUserId { get; set; }
        
        public string Description { get; set; }
    }
}
