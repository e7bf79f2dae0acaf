<%@ Page Language="C#" AutoEventWireup="true" Inherits="Brareza.ITAnalyticsServiceDesk.Web.Default" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
	<title>IT Analytics Service Desk Pack</title>
</head>
<body>
	<form id="form2" runat="server">
		<h1><asp:Literal ID="litTitle" runat="server" /></h1>
		<p><asp:Literal ID="litLabel" runat="server" /></p>
		<asp:Label ID="lblLicenseStatus" runat="server" />
	</form>
</body>
</html>
