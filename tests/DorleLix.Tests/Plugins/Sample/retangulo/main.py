# Plugin de exemplo dos testes: devolve um retângulo de largura x altura milímetros.


def gerar(parametros, contexto):
    largura = float(parametros["largura"])
    altura = float(parametros["altura"])
    if largura <= 0 or altura <= 0:
        raise ValueError("largura e altura precisam ser maiores que zero")
    return (
        f'<svg xmlns="http://www.w3.org/2000/svg" width="{largura}mm" height="{altura}mm" '
        f'viewBox="0 0 {largura} {altura}">'
        f'<rect x="0" y="0" width="{largura}" height="{altura}" fill="none" stroke="#000000" stroke-width="0.1"/>'
        f'</svg>'
    )
