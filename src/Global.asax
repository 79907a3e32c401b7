<%@ Application Codebehind="Global.asax.cs" Inherits="FrameworkManager.MvcApplication" Language="C#" %>
