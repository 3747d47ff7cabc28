<%@ Application Language="C#" Inherits="Selvilio.SmartTags.Global" %>
