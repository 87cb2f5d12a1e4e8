<%@ Page Language="C#" Inherits="QuasaRo.EPiServer.Common.Pages.IvUi" %>
<%-- Shows the QuasaRo UI (query parameter u) for the media property editor, and hands the messages the UI posts
     from its own origin on to the editor window. --%>
<!DOCTYPE html>
<html>
<head>
    <title>QuasaRo</title>
</head>
<body style="margin: 0">
    <iframe id="ivui" src="<%= HttpUtility.HtmlAttributeEncode(QuasaRoUiUrl) %>" style="border: 0; width: 100%; height: 100vh"></iframe>
    <script type="text/javascript">
        window.addEventListener("message", function (e) {
            if (e.origin === "<%= HttpUtility.JavaScriptStringEncode(TargetOrigin) %>") {
                (window.opener || window.parent).postMessage(e.data, "*");
            }
        });
    </script>
</body>
</html>
