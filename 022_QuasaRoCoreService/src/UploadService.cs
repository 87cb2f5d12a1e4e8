/*
 * Accepts upload content in pieces: a call without an id starts a new upload and returns its id,
 * and a call with that id appends the stream to the same upload. Both operations go through the
 * IUpload resolved from IVObjectFactory, and the current user, if any, is only logged.
 */
using System;
using System.IO;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Service
{
    internal class UploadService : ServiceBase, IUploadService
    {
        public UploadService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory)
            : base(serviceContext, serviceFactory, repositoryFactory)
        {
        }

        public virtual string UploadFileContent(Stream content, string uploadFileId = null)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }
            // A missing user is logged as a warning but does not stop the upload.
            if (CurrentUser != null)
            {
                Log.Verbose("Current user: " + CurrentUser.Username);
            }
            else
            {
                Log.Warn("No auth for the user");
            }
            // Both null and empty ids start a new upload. For example, a first call with no id
            // returns a new id such as X, and later calls that pass X append their streams to that
            // upload.
            if (string.IsNullOrEmpty(uploadFileId))
            {
                var uploadId = IVObjectFactory.GetInstance<IUpload>().Create(content);
                uploadFileId = uploadId.ToString();
            }
            else
            {
                IVObjectFactory.GetInstance<IUpload>().Append(content, new UploadContentId(uploadFileId));
            }
            // Returns the id the caller must pass on the next call to keep appending to the same
            // upload.
            return uploadFileId;
        }
    }
}
