/*
 * Pairs a path string with an optional callback that receives a bool.
 */
using System;

namespace DorleLix.Modules.Shared.Pages.Plugins;

public readonly record struct PluginInsertRequest(string Caminho, Action<bool>? Concluido);
