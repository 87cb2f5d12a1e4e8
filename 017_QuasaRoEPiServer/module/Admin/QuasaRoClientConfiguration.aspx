<%@ Page Language="C#" Inherits="QuasaRo.EPiServer.Module.Admin.QuasaRoClientConfiguration" %>
<%-- Admin page (admin configuration menu) editing the quasaro.client section; the CMS's UI master page holds it. --%>
<asp:Content ContentPlaceHolderID="MainRegion" runat="server">
    <table>
        <tr><td><label for="<%= SdkKey.ClientID %>">SDK key</label></td><td><asp:TextBox ID="SdkKey" runat="server" /></td></tr>
        <tr><td><label for="<%= SdkSecret.ClientID %>">SDK secret</label></td><td><asp:TextBox ID="SdkSecret" runat="server" /></td></tr>
        <tr><td><label for="<%= IvCoreAddress.ClientID %>">QuasaRo core address</label></td><td><asp:TextBox ID="IvCoreAddress" runat="server" /></td></tr>
        <tr><td><label for="<%= DefaultMediaUrlBase.ClientID %>">Default media URL base</label></td><td><asp:TextBox ID="DefaultMediaUrlBase" runat="server" /></td></tr>
        <tr><td><label for="<%= QuasaRoUiUrl.ClientID %>">QuasaRo UI URL</label></td><td><asp:TextBox ID="QuasaRoUiUrl" runat="server" /></td></tr>
        <tr><td></td><td><asp:CheckBox ID="EnableClientCache" runat="server" Text="Enable client cache" /></td></tr>
    </table>
    <asp:Button ID="SaveButton" runat="server" Text="Save" />
</asp:Content>
