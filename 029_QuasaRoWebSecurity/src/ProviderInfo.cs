/*
 * Holds per-call membership state (user name, user and provider) in one object created on first
 * read. The object lives in HttpContext.Items when a web request is active and in the CallContext
 * otherwise, under the same key in both. Its properties are plain storage;
 * CurrentProviderContextHelper does all the resolving and clearing.
 */
using System.Web;
using System.Web.Security;
using System.Runtime.Remoting.Messaging;

namespace QuasaRo.Web.Security
{
    class ProviderInfo
    {
        private const string Key = "QuasaRo.MultipleMembershipProvider";

        public static ProviderInfo Current
        {
            get
            {
                if (HttpContext.Current != null)
                {
                    var httpInfo = (ProviderInfo)HttpContext.Current.Items[ Key ];
                    if (httpInfo == null)
                    {
                        httpInfo = new ProviderInfo();
                        HttpContext.Current.Items[ Key ] = httpInfo;
                    }
                    return httpInfo;
                }

                var threadInfo = (ProviderInfo)CallContext.GetData( Key );
                if (threadInfo == null)
                {
                    threadInfo = new ProviderInfo();
                    CallContext.SetData( Key, threadInfo );
                }
                return threadInfo;
            }
        }

        public string UserName { get; set; }

        public MembershipProvider Provider { get; set; }

        public MembershipUser User { get; set; }

    }
}
