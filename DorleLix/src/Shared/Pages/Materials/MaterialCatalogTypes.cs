/*
 * Enums for the status a catalog material can have and for the columns the catalog sorts by.
 */
using DorleLix.Modules.Shared.Pages.Materials;
using System;

namespace DorleLix.Modules.Shared.Pages.Materials;

public enum MaterialStatus
{
    Created,
    Default,
    Edited
}

public enum MaterialSortColumn
{
    Type,
    Name,
    Spec,
    Velocity,
    Power,
    Passes
}
