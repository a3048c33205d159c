<%@ Application Codebehind="Global.asax.cs" Inherits="StoryboardAPI.WebApiApplication" Language="C#" %>
