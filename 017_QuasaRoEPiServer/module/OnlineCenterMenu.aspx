<%@ Page Language="C#" Inherits="QuasaRo.EPiServer.Module.OnlineCenterMenu" %>
<%-- The QuasaRo item of the CMS's global menu: the QuasaRo UI in a frame. --%>
<!DOCTYPE html>
<html>
<head>
    <title>QuasaRo</title>
</head>
<body style="margin: 0">
    <iframe id="IvFrame" runat="server" style="border: 0; width: 100%; height: 100vh"></iframe>
</body>
</html>
