namespace DorleLix.Modules.Shared.Features.Svg.NodeEdit;

/// <summary>Names one segment: the gap between two nodes.</summary>
public readonly record struct SegmentRef(int Subpath, int Segment);

/// <summary>Names one node across the whole document.</summary>
public readonly record struct NodeLocation(int Subpath, int Index);
