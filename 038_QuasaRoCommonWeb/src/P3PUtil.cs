using System.Web;

namespace QuasaRo.Common.Web
{

    /// <summary>
    /// This helper method makes code cleaner since I don't
    /// have to instantiate P3P objects all over the code-behind
    /// </summary>
    public static class P3PUtil
    {
        
        /// <summary>
        /// Adds the p3p header to the response.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <param name="policyRef">The policy ref.</param>
        public static void AddP3PHeader(HttpResponse response, string policyRef = "/w3c/p3p.xml")
        {
            // The CP value is a fixed set of P3P compact-policy tokens.
            response.AddHeader("P3P", "policyref=\"" + policyRef + "\", CP=\"NOI ADM DEV PSAi COM NAV OUR OTRo STP IND DEM\"");
        }

    }

}
