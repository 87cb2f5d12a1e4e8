/*
 * Uploads a stream's content through the inherited Post, addressed to an upload route that may
 * carry an existing upload id.
 */
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common;
using QuasaRo.Common.Services;
using System;
using System.IO;
using System.Net.Http;

namespace QuasaRo.Client.Rest
{
    internal class UploadServiceClientProxy : ServiceClientProxyBase, IUploadService
    {
        public UploadServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil) : base(options, authUtil)
        {
        }

        public string UploadFileContent(Stream content, string uploadFileId)
        {
            var url = "upload/";
            // A null or empty id leaves the route as upload/; otherwise the id is appended, so id
            // abc gives upload/abc.
            if (!String.IsNullOrEmpty(uploadFileId))
            {
                url += uploadFileId;
            }

            return Post<string>(url, content);
        }
    }
}
