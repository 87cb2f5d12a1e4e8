using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer;
using ImageStoreNET.Developer.Core;

namespace ImageStoreNET.Developer.WebControls
{
	#region Present subset of Developer API as something similar to EPiServers PropertyData library

	/// <exclude/>
	class NamespaceDoc
	{
	}
	#endregion
}
