<%@ WebService Language="C#" Class="Selvilio.SmartTags.WebService" %>
