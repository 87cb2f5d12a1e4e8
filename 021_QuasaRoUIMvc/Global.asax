<%@ Application Codebehind="Global.asax.cs" Inherits="QuasaRo.UI.Mvc.MvcApplication" Language="C#" %>
