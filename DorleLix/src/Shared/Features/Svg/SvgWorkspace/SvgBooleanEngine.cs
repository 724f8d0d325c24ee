using Avalonia;
using DorleLix.Modules.Shared.Features.Svg.DxfImport;
using IxMilia.Dxf;
using IxMilia.Dxf.Entities;

namespace DorleLix.Modules.Shared.Features.Svg.SvgWorkspace;

/// <summary>Operações booleanas entre objetos vetoriais.</summary>
public enum SvgBooleanOperation
{
    /// <summary>
    /// Difference depends on which shape is cut from which, unlike Union and Intersection, where
    /// operand order does not matter.
    /// </summary>
    Union,
    Difference,
    Intersection
}

/// <summary>Por que uma operação booleana não pôde ser feita.</summary>
public enum SvgBooleanFailure
{
    None,
    NotEnoughShapes,
    UnsupportedElement,
    NoArea,
    EmptyResult,
    EngineFailed
}
