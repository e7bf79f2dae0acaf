<%@ Page Language="C#" AutoEventWireup="true" Inherits="Brareza.ITAnalyticsServiceDesk.Web.Settings" %>
<%@ Register TagPrefix="ns" Namespace="Brareza.WebControls" Assembly="Brareza.NS" %>
<!DOCTYPE html>
<html>
<head runat="server">
	<title>Service Desk Connection Settings</title>
</head>
<body>
	<form id="LinkedServers" runat="server">
		<ns:VirtualWindowManagerControl ID="myManager" runat="server" />
		<ns:BreadCrumbControl ID="BreadCrumbControl1" runat="server" />
		<ns:PageTitleControl ID="PageTitleControl1" runat="server" />
		<h2><asp:Literal ID="litTitle" runat="server" /></h2>
		<span id="helpText" runat="server"><ns:HelpControl ID="helpCtrl" runat="server" ProductId="ITAnalyticsServiceDesk" PageId="Settings" HelpContext="LinkedServer" /></span>
		<ns:StatusPanelControl ID="StatusPanelControl1" runat="server" />
		<p><asp:Literal ID="ltrDescription" runat="server" /></p>
		<div id="settingsPanel" runat="server">
			<asp:Panel ID="pnlDependencyUpdateInProgress" runat="server" Visible="false">
				<asp:Button ID="btnLaunchEventViewer" runat="server" OnClick="btnLaunchEventViewer_Click" />
			</asp:Panel>
			<asp:Panel ID="pnlServiceDeskConnectionSettings" runat="server">
				<table>
					<tr>
						<td><asp:Label ID="lblLinkDataSource" runat="server" /></td>
						<td>
							<ns:FilteredTextBoxControl ID="txtLinkDataSource" runat="server" OnTextChanged="txtLinkDataSource_TextChanged" />
							<asp:Label ID="lblDisplayDataSource" runat="server" />
							<asp:Label ID="lblServerHostnameHelp" runat="server" />
						</td>
					</tr>
					<tr>
						<td><asp:Label ID="lblCatalog" runat="server" /></td>
						<td>
							<ns:FilteredTextBoxControl ID="txtCatalog" runat="server" />
							<asp:Label ID="lblDisplayCatalog" runat="server" />
							<asp:Label ID="lblCatalogHelp" runat="server" />
						</td>
					</tr>
					<tr>
						<td><asp:Label ID="lblUsername" runat="server" /></td>
						<td><ns:FilteredTextBoxControl ID="txtUsername" runat="server" /></td>
					</tr>
					<tr>
						<td><asp:Label ID="lblPassword" runat="server" /></td>
						<td><ns:FilteredTextBoxControl ID="txtPassword" runat="server" TextMode="Password" /></td>
					</tr>
					<tr>
						<td><asp:Label ID="lblPasswordConfirm" runat="server" /></td>
						<td><ns:FilteredTextBoxControl ID="txtPasswordConfirm" runat="server" TextMode="Password" /></td>
					</tr>
				</table>
				<ns:ExpandableSectionControl ID="expIncidentURL" runat="server">
					<asp:Label ID="lblIncidentViewURL" runat="server" />
					<ns:FilteredTextBoxControl ID="txtIncidentViewURL" runat="server" OnTextChanged="txtIncidentViewURL_textChanged" />
					<asp:Label ID="lblDisplayIncidentViewURL" runat="server" />
					<asp:Label ID="lblProcessViewer" runat="server" />
				</ns:ExpandableSectionControl>
				<asp:Button ID="btnDeleteLinkedServer" runat="server" OnClick="btnDeleteLinkedServer_Click" />
				<asp:Button ID="controlButtonsAdd" runat="server" OnClick="controlButtonsAdd_Click" />
				<asp:Button ID="controlButtonsEdit" runat="server" OnClick="controlButtonsEdit_Click" />
				<asp:Button ID="controlButtonsCancel" runat="server" OnClick="controlButtonsCancel_Click" />
			</asp:Panel>
			<asp:Button ID="btnRefresh" runat="server" OnClick="btnRefresh_Click" />
		</div>
	</form>
</body>
</html>
