/*
 * Maps types to int ids and back, gives per-type configuration strings, and lists instances.
 */
using QuasaRo.Common.Services;
using System;
using System.Collections.Generic;

namespace QuasaRo.Core.Common.Services
{
    public interface ITypeRegistrationService : IService
    {
        int GetTypeId(Type type);

        Type GetType(int id);

        string GetConfiguration(Type type);

        IList<T> GetInstances<T>();
    }
}
