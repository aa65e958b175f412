#!/usr/bin/env python3
"""Substituto (stand-in) do servidor de suporte remoto, para testar o agente nesta máquina.

Responde às chamadas do agente (relatório, resultado, arquivo, arquivo/subir) e mostra em
http://127.0.0.1:PORTA/ uma página onde uma pessoa faz o papel do técnico: iniciar e encerrar
sessão, mandar um arquivo para o PC, pedir um arquivo, pedir administrador, e ver os resultados.

Uso: python3 stubs/suporte/servidor.py [--porta 8960] [--chave CHAVE] [--pasta PASTA]
"""
import argparse, html, itertools, json, os, secrets, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

agentes = {}       # id -> {"relatorio": dict, "visto": hora}
fila = {}          # id do agente -> comandos pendentes
resultados = []    # (hora, agente, comando, resultado)
para_enviar = {}   # token -> (nome, bytes) que o agente vai baixar
pedidos = set()    # tokens de arquivos pedidos ao agente
donos = {}         # id do comando -> id do agente a quem foi pedido
numeros = itertools.count(1)


class Tratador(BaseHTTPRequestHandler):
    def responder(self, codigo, corpo, tipo="application/json"):
        dados = corpo if isinstance(corpo, bytes) else corpo.encode("utf-8")
        self.send_response(codigo)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(dados)))
        self.end_headers()
        self.wfile.write(dados)

    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        if url.path.startswith("/recebidos/"):
            nome = os.path.basename(urllib.parse.unquote(url.path))
            caminho = os.path.join(opcoes.pasta, nome)
            if os.path.isfile(caminho):
                with open(caminho, "rb") as f:
                    return self.responder(200, f.read(), "application/octet-stream")
            return self.responder(404, "não encontrado", "text/plain")
        if url.path == "/api/estado":
            return self.responder(200, json.dumps({"agentes": agentes, "fila": fila,
                                                   "resultados": resultados}, default=str))
        self.responder(200, pagina(), "text/html; charset=utf-8")

    def do_POST(self):
        url = urllib.parse.urlparse(self.path)
        q = {k: v[0] for k, v in urllib.parse.parse_qs(url.query).items()}
        corpo = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if url.path == "/tecnico":
            return self.tecnico({k: v[0] for k, v in urllib.parse.parse_qs(corpo.decode()).items()})
        if self.headers.get("X-Chave") != opcoes.chave:
            return self.responder(401, "chave inválida", "text/plain")
        if url.path == "/api/agente/relatorio":
            rel = json.loads(corpo.decode("utf-8"))
            agentes[rel.get("id")] = {"relatorio": rel, "visto": time.strftime("%H:%M:%S")}
            comandos, fila[rel.get("id")] = fila.get(rel.get("id"), []), []
            return self.responder(200, json.dumps({"ok": True, "comandos": comandos}))
        if url.path == "/api/agente/resultado":
            resultados.append((time.strftime("%H:%M:%S"), donos.get(q.get("cmd")), q.get("cmd"), json.loads(corpo.decode("utf-8"))))
            return self.responder(200, '{"ok":true}')
        if url.path == "/api/agente/arquivo":
            if q.get("token") not in para_enviar:
                return self.responder(404, "token desconhecido", "text/plain")
            return self.responder(200, para_enviar.pop(q["token"])[1], "application/octet-stream")
        if url.path == "/api/agente/arquivo/subir":
            if q.get("token") not in pedidos:
                return self.responder(404, "token desconhecido", "text/plain")
            pedidos.discard(q["token"])
            os.makedirs(opcoes.pasta, exist_ok=True)
            with open(os.path.join(opcoes.pasta, os.path.basename(q.get("nome") or "arquivo")), "wb") as f:
                f.write(corpo)
            return self.responder(200, '{"ok":true}')
        self.responder(404, "não encontrado", "text/plain")

    # Um pedido do técnico, feito pelos formulários da página.
    def tecnico(self, f):
        cmd = {"id": str(next(numeros)), "tipo": f.get("tipo")}
        if cmd["tipo"] == "sessao_iniciar":
            cmd.update(modo=f.get("modo") or "ver", tecnico=f.get("tecnico") or "Técnico")
        elif cmd["tipo"] == "arquivo_enviar":
            caminho = f.get("caminho") or ""
            try:
                with open(caminho, "rb") as a:
                    cmd.update(token=secrets.token_hex(8), nome=os.path.basename(caminho))
                    para_enviar[cmd["token"]] = (cmd["nome"], a.read())
            except OSError as erro:
                return self.responder(400, "não consegui ler o arquivo %r: %s" % (caminho, erro.strerror), "text/plain; charset=utf-8")
        elif cmd["tipo"] == "arquivo_pedir":
            cmd["token"] = secrets.token_hex(8)
            pedidos.add(cmd["token"])
        fila.setdefault(f.get("agente"), []).append(cmd)
        donos[cmd["id"]] = f.get("agente")
        self.send_response(303)
        self.send_header("Location", "/")
        self.end_headers()

    def log_message(self, *args):
        pass


def pagina():
    e = html.escape
    linhas = []
    for ident, a in agentes.items():
        r = a["relatorio"]
        s = r.get("sessao") or {}
        form = ('<form method="post" action="/tecnico"><input type="hidden" name="agente" value="%s">' % e(ident))
        linhas.append(
            "<h2>%s (%s)</h2><p>visto às %s - CPU %s °C, uso %s%%, RAM %s%%, pior disco %s - sessão: %s</p>"
            % (e(str(r.get("nome"))), e(ident), a["visto"], r.get("cpuTemp"), r.get("cpuUso"), r.get("ramPct"),
               r.get("piorDisco"), e("%s (%s) com %s" % ("ativa", s.get("modo"), s.get("tecnico")) if s.get("ativa") else "nenhuma"))
            + form + '<input name="tecnico" placeholder="seu nome"><select name="modo"><option>ver</option><option>controle</option></select>'
            '<button name="tipo" value="sessao_iniciar">Iniciar sessão</button><button name="tipo" value="sessao_encerrar">Encerrar sessão</button>'
            '<button name="tipo" value="arquivo_pedir">Pedir arquivo</button><button name="tipo" value="elevar">Pedir administrador</button></form>'
            + form + '<input name="caminho" size="50" placeholder="arquivo desta máquina"><button name="tipo" value="arquivo_enviar">Mandar arquivo</button></form>'
            + "<p>pendentes: %s</p>" % e(json.dumps(fila.get(ident, []), ensure_ascii=False)))
    res = "".join("<li>%s %s, pedido %s: %s</li>" % (h, e(str(a)), e(str(c)), e(json.dumps(r, ensure_ascii=False))) for h, a, c, r in reversed(resultados))
    arqs = "".join('<li><a href="/recebidos/%s">%s</a></li>' % (urllib.parse.quote(n), e(n))
                   for n in (sorted(os.listdir(opcoes.pasta)) if os.path.isdir(opcoes.pasta) else []))
    return ('<!doctype html><meta charset="utf-8"><meta http-equiv="refresh" content="5"><title>Suporte remoto (substituto)</title>'
            "<h1>Suporte remoto (substituto)</h1>%s<h2>Resultados</h2><ul>%s</ul><h2>Arquivos recebidos</h2><ul>%s</ul>"
            % ("".join(linhas) or "<p>Nenhum agente conectado ainda.</p>", res, arqs))


if __name__ == "__main__":
    ap = argparse.ArgumentParser()
    ap.add_argument("--porta", type=int, default=8960)
    ap.add_argument("--chave", default="chave-de-teste")
    ap.add_argument("--pasta", default=os.path.join(os.environ.get("MONITORPC_TEMP", "/tmp/monitorpc"), "suporte-recebidos"))
    opcoes = ap.parse_args()
    print("Servidor de suporte (substituto) em http://127.0.0.1:%d/" % opcoes.porta)
    ThreadingHTTPServer(("127.0.0.1", opcoes.porta), Tratador).serve_forever()
