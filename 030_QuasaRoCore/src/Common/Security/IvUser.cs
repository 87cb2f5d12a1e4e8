/*
 * User built from an IvPrincipal, copying its roles into a list whenever the principal's role
 * collection is not null.
 */
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Core.Lib.Security.Principal;

namespace QuasaRo.Core.Common.Security
{
  public class IvUser : User
  {
    public IvUser(IvPrincipal ivPrincipal) : base(ivPrincipal)
    {
      if (ivPrincipal.Roles != null)
      {
        Roles = ivPrincipal.Roles.ToList();
      }

    }
  }
}
