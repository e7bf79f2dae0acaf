<%@ Application Inherits="Brareza.ITAnalyticsServiceDesk.Web.Global" Language="C#" %>
