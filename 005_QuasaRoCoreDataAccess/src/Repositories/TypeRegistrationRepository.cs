/*
 * Stores type registrations through StoreRepositoryBase. It attaches a handler that turns the
 * database's duplicate-type error into reuse of the existing row, whose values are copied into the
 * caller's item. Get looks a registration up by its assembly-unqualified type name and returns a
 * fresh copy rather than the context's entity.
 */
using QuasaRo.Core.Common.DbEntities;
using System;
using System.Data.Entity.Infrastructure;
using System.Linq;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.Reflection;

namespace QuasaRo.Core.DataAccess.Repositories
{
    class TypeRegistrationRepository : StoreRepositoryBase<DbTypeRegistration>, ITypeRegistrationRepository
    {
        public override void Store(DbTypeRegistration item)
        {
            Store(item, exception => CreateDuplicatedTypeHandler(item, exception));
        }

        private bool CreateDuplicatedTypeHandler(DbTypeRegistration item, Exception exception)
        {
            // Only a DbUpdateException containing the custom SQL error whose message names
            // ValidateUniqueType is handled. Any other error returns false.
            var dbError = (exception as DbUpdateException)?.FindSqlError(SqlServerErrorNumbers.CustomError);
            var message = dbError?.Message;

            if (message == null || !message.Contains("ValidateUniqueType"))
            {
                return false;
            }

            using (var context = CreateContext())
            {
                // This match ignores case, unlike Get, which compares the stored name exactly.
                var foundItem = context.TypeRegistrations.SingleOrDefault(t => t.Type.ToLower() == item.Type.ToLower());
                if (foundItem == null)
                {
                    // The uniqueness error fired, but no case-insensitive match exists, so the
                    // original exception is kept as the inner exception.
                    throw new QuasaRoCoreException("Creating a TypeRegistration failed because of the type is already present in the database but the type '" + item.Type + "' could not be found.",
                        exception);
                }

                // Returning true reports the error as handled, and the caller's item now mirrors
                // the stored registration.
                item.CopyFrom(foundItem);
                return true;
            }
        }

        public virtual DbTypeRegistration Get(Type type)
        {
            using (var context = CreateContext())
            {
                var unqualifiedName = type.AssemblyUnqualifiedName();
                var dbType = context.TypeRegistrations.SingleOrDefault(t => t.Type == unqualifiedName);
                if (dbType == null) return null;
                // Copying into a new instance means the result is not the entity tracked by the
                // disposed context.
                var returnType = new DbTypeRegistration();
                returnType.CopyFrom(dbType);
                return returnType;
            }
        }
    }
}
