<%@ Page Language="C#" AutoEventWireup="true" Inherits="modules_UserControls_online_model_global_export" ValidateRequest="false" %>
<!DOCTYPE html>
<html>
<head>
    <title>Export</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Literal ID="litText" runat="server" />
    </form>
</body>
</html>
