/*
 * Client side of the metadata definition service. Find, Save, Delete and IsInUse each forward
 * their single argument to the inherited Post under the matching operation name.
 */
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using System.Collections.Generic;

namespace QuasaRo.Client.Rest
{
    internal class MetadataDefinitionServiceClientProxy : ServiceClientProxyBase, IMetadataDefinitionService
    {
        public MetadataDefinitionServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil) : base(options, authUtil)
        {
        }

        public List<MetadataDefinition> Find(MetadataDefinitionQuery q)
        {
            return Post<List<MetadataDefinition>>("Find", q);
        }

        public int Save(MetadataDefinition metadataDefinition)
        {
            // Returns the int that Post yields for the save operation rather than the saved
            // definition.
            return Post<int>("Save", metadataDefinition);
        }

        public void Delete(int id)
        {
            Post("Delete", id);
        }

        public bool IsInUse(int metadataDefinitionId)
        {
            // The bool answer is Post's typed result for this id.
            return Post<bool>("IsInUse", metadataDefinitionId);
        }
    }
}
