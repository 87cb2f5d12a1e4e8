/*
 * Stands in for IAgreementService on the client. Every method forwards to the inherited Post,
 * naming the operation with nameof of the interface member and passing its arguments as one
 * payload. The constructor only hands the options and token utility to the base class, and this
 * class keeps no state of its own.
 */
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using System;
using System.Collections.Generic;

namespace QuasaRo.Client.Rest
{
    class AgreementServiceClientProxy : ServiceClientProxyBase, IAgreementService
    {
        public AgreementServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil) : base(options, authUtil)
        {
        }

        /// <summary>
        /// nameof yields the plain string "Find", so renaming the interface member changes the
        /// operation name handed to Post.
        /// </summary>
        public IList<AgreementListData> Find(AgreementQuery agreementQuery)
        => Post<IList<AgreementListData>>(nameof(IAgreementService.Find), agreementQuery);

        public Agreement GetById(int id)
        => Post<Agreement>(nameof(IAgreementService.GetById), id);

        public void Delete(int id)
        => Post(nameof(IAgreementService.Delete), id);

        public Agreement Save(Agreement agreement)
        => Post<Agreement>(nameof(IAgreementService.Save), agreement);

        /// <summary>
        /// The two arguments travel as one anonymous object whose property names, MediaItemId and
        /// AgreementIds, make up the payload, so renaming them changes what Post receives.
        /// </summary>
        public void SetMediaItemAgreements(int mediaItemId, IList<int> agreementIds)
        => Post(nameof(IAgreementService.SetMediaItemAgreements), new { MediaItemId = mediaItemId, AgreementIds = agreementIds });

        public void DeleteAgreementFile(Guid agreementFileId, int agreementId)
        => Post(nameof(IAgreementService.DeleteAgreementFile), new { AgreementFileId = agreementFileId, AgreementId = agreementId });

        public AgreementFile GetAgreementFile(Guid agreementFileId)
        => Post<AgreementFile>(nameof(IAgreementService.GetAgreementFile), agreementFileId);
    }
}
