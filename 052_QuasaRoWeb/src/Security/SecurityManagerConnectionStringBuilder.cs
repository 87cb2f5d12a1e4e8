/*
 * Lets a connection string act as security manager configuration, exposing its key/value pairs
 * through the interface indexer, which reads and writes the base builder's entries.
 */
using System;
using QuasaRo.Common.Lib;

namespace QuasaRo.Web.Security
{
  public class SecurityManagerConnectionStringBuilder : ConnectionStringBuilder, ISecurityManagerConfiguration
  {
    public SecurityManagerConnectionStringBuilder(string connectionString) : base(connectionString)
    {
    }

    public T GetConfiguration<T>()
    {
      throw new NotImplementedException();
    }

    string ISecurityManagerConfiguration.this[string key]
    {
      get { return base[key]; }
      set { base[key] = value; }
    }
  }
}
