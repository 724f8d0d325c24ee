namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>Operação do workspace que pode ser desfeita e refeita.</summary>
public interface ISvgWorkspaceOperation
{
    /// <summary>
    /// Undo and Redo are called alternately, and each reverses the other's effect.
    /// </summary>
    void Undo();

    void Redo();
}
