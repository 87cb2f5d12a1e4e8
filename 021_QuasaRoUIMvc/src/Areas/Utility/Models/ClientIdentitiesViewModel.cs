/*
 * Wraps the list of client identities shown by one view.
 */
using System.Collections.Generic;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
    public class ClientIdentitiesViewModel
    {
        public IList<ClientIdentityViewModel> ClientIdentities { get; set; }
    }
}
