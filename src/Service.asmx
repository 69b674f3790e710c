<%@ WebService Language="C#" Class="MyService.WebService" %>
