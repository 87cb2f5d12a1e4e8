/*
 * Adds to IMediaVersionService a method that takes a version id and the required VaultRoles and
 * returns the DbMediaVersion entity.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Service
{
    internal interface IInnerMediaVersionService : IMediaVersionService, IServiceBase
    {

        DbMediaVersion VerifyVaultAccess(int id, VaultRoles access);
    }
}
