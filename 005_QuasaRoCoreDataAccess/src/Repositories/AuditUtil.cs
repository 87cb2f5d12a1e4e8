/*
 * Builds DbAuditHistory rows from the caller's request context: the table name comes from the type
 * name, and the user, IP and description come from the RequestOperationContext. CreateAuditHistory
 * wraps the generic version and also fills Key1 with the affected item's id.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Lib;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal static class AuditUtil
    {
        public static DbAuditHistory CreateAuditHistory<T>(AuditHistoryOperations operation, T oldData = null, T newData = null)
            where T : class, IItem<int>
        {
            var history = CreateGenericAuditHistory(operation, oldData, newData);
            // The new data's id is preferred. An id of zero or less is skipped, so an insert whose
            // id is not assigned yet falls back to the old id, or leaves Key1 unset.
            if (newData != null && newData.Id > 0)
                history.Key1 = newData.Id;
            else if (oldData != null && oldData.Id > 0)
                history.Key1 = oldData.Id;
            return history;
        }

        public static DbAuditHistory CreateGenericAuditHistory<T>(AuditHistoryOperations operation, T oldData = null, T newData = null)
            where T : class
        {
            var requestContext = OwinContextObject.Get<RequestOperationContext>();
            // Audit rows can only be built inside a request that has stored its operation context;
            // otherwise this throws.
            if (requestContext == null)
                throw new QuasaRoCoreException("Missing RequestOperationContext for the call");
            var history = new DbAuditHistory
            {
                Table = typeof(T).Name,
                Operation = operation,
                Description = requestContext.Description,
                ChangedByUsername = requestContext.Username,
                ChangedByIp = requestContext.ClientIp,
                ChangedByConsentUserId = requestContext.ConsentUserId,
            };
            history.SetOldData(oldData);
            history.SetNewData(newData);
            return history;
        }
    }
}
