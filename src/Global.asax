<%@ Application Codebehind="Global.asax.cs" Inherits="epswebapp.MvcApplication" Language="C#" %>
