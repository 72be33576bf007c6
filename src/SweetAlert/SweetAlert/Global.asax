<%@ Application Codebehind="Global.asax.cs" Inherits="ver3.MvcApplication" Language="C#" %>
