using System;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// The state of an OAuth authorisation asked for with a pin: the code once it is granted.
    /// </summary>
    [Serializable]
    public class OAuthAuthorizationInfo
    {
        public string Code { get; set; }

        public OAuthAuthorizationState State { get; set; }

        public DateTime Expires { get; set; }
    }
}
