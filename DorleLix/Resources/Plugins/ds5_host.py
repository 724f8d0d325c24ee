# ds5_host.py - roda um plugin de script para o PythonPluginHost.
#
# Chamada:  python -I -B ds5_host.py <entrada.json>   (pasta de trabalho: a pasta da execução)
#
# entrada.json (UTF-8, sem BOM):
#   apiVersion  "1.0"
#   plugin      {id, nome, versao, pasta, entrada, libs, permissoes}
#   saidaJson   onde gravar o resultado
#   saidaSvg    onde gravar o desenho
#   parametros  {id do parâmetro: valor do formulário}
#   contexto    só o que as permissões liberam (areaTrabalho: {larguraMm, alturaMm})
#
# O arquivo de entrada do plugin define gerar(parametros, contexto) e devolve o SVG como texto.
# O segredo nunca vem no JSON: chega pela variável DS5_PLUGIN_SEGREDO (só com a permissão
# "segredos") e é entregue ao plugin em contexto["segredo"].
#
# Resultado em saidaJson: {"ok": true} depois de gravar saidaSvg, ou {"ok": false, "erro": "..."}.
# stdout e stderr são só o log da execução.

import importlib.util
import json
import os
import sys
import traceback

VARIAVEL_SEGREDO = "DS5_PLUGIN_SEGREDO"


class ContratoQuebrado(Exception):
    """O plugin não seguiu o contrato: a mensagem vai ao usuário como está."""


def gravar_json(caminho, dados):
    with open(caminho, "w", encoding="utf-8") as arquivo:
        json.dump(dados, arquivo, ensure_ascii=False)


def carregar_plugin(plugin):
    # -I tira a pasta do script do sys.path: a pasta do plugin e a libs entram aqui.
    for pasta in (plugin["libs"], plugin["pasta"]):
        if os.path.isdir(pasta) and pasta not in sys.path:
            sys.path.insert(0, pasta)

    spec = importlib.util.spec_from_file_location("plugin_" + plugin["id"].replace(".", "_").replace("-", "_"),
                                                  plugin["entrada"])
    modulo = importlib.util.module_from_spec(spec)
    sys.modules[spec.name] = modulo
    spec.loader.exec_module(modulo)
    return modulo


def executar(entrada):
    plugin = entrada["plugin"]
    contexto = dict(entrada.get("contexto") or {})
    segredo = os.environ.get(VARIAVEL_SEGREDO)
    if segredo:
        contexto["segredo"] = segredo

    modulo = carregar_plugin(plugin)
    gerar = getattr(modulo, "gerar", None)
    if not callable(gerar):
        raise ContratoQuebrado(f"A entrada '{os.path.basename(plugin['entrada'])}' não define gerar(parametros, contexto).")

    svg = gerar(dict(entrada.get("parametros") or {}), contexto)
    if not isinstance(svg, str) or not svg.strip():
        raise ContratoQuebrado("gerar() precisa devolver o SVG como texto.")

    with open(entrada["saidaSvg"], "w", encoding="utf-8") as arquivo:
        arquivo.write(svg)


def main():
    if len(sys.argv) != 2:
        print("uso: ds5_host.py <entrada.json>", file=sys.stderr)
        return 2
    try:
        with open(sys.argv[1], encoding="utf-8") as arquivo:
            entrada = json.load(arquivo)
        saida_json = entrada["saidaJson"]
    except (OSError, ValueError, KeyError, TypeError) as ex:
        # Sem entrada legível não há onde responder: fica o código de saída.
        print(f"entrada.json ilegível: {ex}", file=sys.stderr)
        return 2

    try:
        executar(entrada)
    except ContratoQuebrado as ex:
        print(ex, file=sys.stderr)
        gravar_json(saida_json, {"ok": False, "erro": str(ex)})
        return 1
    except Exception as ex:
        # O traceback vai para o log; o usuário vê o tipo e a mensagem da exceção.
        traceback.print_exc()
        mensagem = str(ex)
        gravar_json(saida_json, {"ok": False, "erro": f"{type(ex).__name__}: {mensagem}" if mensagem else type(ex).__name__})
        return 1

    gravar_json(saida_json, {"ok": True})
    return 0


if __name__ == "__main__":
    sys.exit(main())
