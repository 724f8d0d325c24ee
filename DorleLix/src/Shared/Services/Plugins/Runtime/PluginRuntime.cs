/*
 * Enums for plugin parameter kinds and plugin origins, named in Portuguese.
 */
using System.Reactive;

namespace DorleLix.Modules.Shared.Services.Plugins.Runtime;

public enum PluginParameterKind
{
    Numero,
    Inteiro,
    Booleano,
    Texto,
    Lista,
    Cor,
    Arquivo,
    Grupo
}

public enum PluginOrigem
{
    Embutido,
    Instalado,
    Desenvolvimento
}
