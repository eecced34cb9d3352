<%@ WebService Language="C#" CodeBehind="WebService.asmx.cs" Class="WebService_FocoMobile.WebService" %>
