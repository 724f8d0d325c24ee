using System.Xml.Linq;
using Svg;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>
/// Um passo do histórico que acrescenta um elemento a um grupo: desfazer o retira,
/// refazer o acrescenta de novo.
/// </summary>
public sealed class AddElementOperation : ISvgWorkspaceOperation
{
    public AddElementOperation(SvgGroup parent, SvgElement element)
    {
        Parent = parent;
        Element = element;
    }

    private SvgGroup Parent { get; }

    public SvgElement Element { get; }

    public void Undo()
    {
        // Redo always appends to the end of the children. The element's position before undo is
        // not recorded.
        Parent.Children.Remove(Element);
    }

    public void Redo()
    {
        Parent.Children.Add(Element);
    }
}
