/*
 * Small enums for node editing: handle side, alignment axis, hit-test kind and node kind.
 */
namespace DorleLix.Modules.Shared.Features.Svg.NodeEdit;

public enum HandleSide
{
    In,
    Out
}

public enum NodeAlignAxis
{
    AlongX,
    Vertical
}

public enum NodeHitKind
{
    None,
    Node,
    Handle,
    Segment
}

public enum PathNodeKind
{
    Cusp,
    Smooth,
    Symmetric
}
