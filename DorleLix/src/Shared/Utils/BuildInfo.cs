/*
 * IsDebugBuild is a const false, so referencing code inlines its value.
 */
namespace DorleLix.Modules.Shared.Utils;

public static class BuildInfo
{
    public const bool IsDebugBuild = false;
}
