namespace DorleLix.Modules.Shared.Services.Projects
{
    /// <summary>
    /// Pedido de "abrir projeto" vindo do portal web, pelo WebView2, já lido por
    /// PortalWebMessage.ParseOpenProject. ProjectName pode ser null.
    /// </summary>
    public record PortalOpenProjectMessage(string ProjectId, string ProjectName);
}
