#!/usr/bin/env python3
"""STAND-IN (stub) for the two outside HTTP services that AlmeRa talks to; not the real services.

It replaces, on 127.0.0.1 only (port ALMERA_STUB_PORTA, default 8790):

1. The PlugStorage / Nota Segura storage API (AlmeRa's [API] URL points here). Every call needs
   HTTP Basic with the e-mail and password given at start (PLUG_EMAIL / PLUG_SENHA), else 401.
     POST /invoices                 JSON {"xml": "...", "document_type": "NFe|Cancelamento|CCe|NFCe"}
          400 {"message"} when the XML is not well-formed or has no access key; else the document is
          kept as armazenados/<document_type>_<chave>[_<nSeqEvento>].xml and the answer is
          200 {"message", "data": {"link", "hash"}} with the SHA-256 of the content.
     GET  /invoices/keys?mod=55|57&date_ini=YYYY-MM-DD&date_end=YYYY-MM-DD&limit=N[&last_id=K]
          the keys of the XML files in entradas/ of that model whose emission date (dhEmi) lies
          in the range, sorted, the first `limit` after last_id:
          200 {"data": {"last_id", "count", "invoices": [...]}}
     GET  /invoices/xml?invoice_key=K   200 the XML of that document in entradas/, 404 when unknown
     GET  /armazenados/<file>           a stored document (the upload's link)
2. The Dravavan-Controle reporting API. AlmeRa keeps its fixed HTTPS endpoint; its process is pointed
   here through HTTPS_PROXY, and the CONNECT tunnel ends here in TLS with the certificate
   controle.crt/controle.key of the data folder (made by almera.sh, which has the program trust
   it), so the report arrives as POST /Report/Execucao. A missing X-API-KEY gives 401, a payload
   without cnpj, Identificador, comando, status, host or versao gives 400; an accepted report is
   kept as relatorios/<time>_<cnpj>.json and answered 200 JSON.

Files live under ALMERA_STUB_DADOS (default .run/stub beside this folder).
"""
import base64
import hashlib
import json
import os
import re
import ssl
import xml.etree.ElementTree as ET
from datetime import date, datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PORTA = int(os.environ.get("ALMERA_STUB_PORTA", "8790"))
DADOS = os.environ.get("ALMERA_STUB_DADOS") or os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", ".run", "stub")
EMAIL = os.environ.get("PLUG_EMAIL", "almera@example.com")
SENHA = os.environ.get("PLUG_SENHA", "senha-local")
ARMAZENADOS, ENTRADAS, RELATORIOS = (os.path.join(DADOS, d) for d in ("armazenados", "entradas", "relatorios"))
CAMPOS_RELATORIO = ("cnpj", "Identificador", "comando", "status", "host", "versao")


def nome_local(tag):
    return tag.rsplit("}", 1)[-1]


def texto(raiz, nome):
    elemento = next((e for e in raiz.iter() if nome_local(e.tag) == nome), None)
    return None if elemento is None else (elemento.text or "").strip()


def chave_de(raiz):
    """Access key from the protocol or event (chNFe/chCTe), else from the Id of infNFe/infCte."""
    chave = texto(raiz, "chNFe") or texto(raiz, "chCTe")
    if chave:
        return chave
    for e in raiz.iter():
        if nome_local(e.tag) in ("infNFe", "infCte") and e.get("Id"):
            return re.sub(r"\D", "", e.get("Id"))
    return None


def entradas():
    """(key, root, path) of each well-formed XML file in entradas/."""
    for nome in sorted(os.listdir(ENTRADAS)):
        caminho = os.path.join(ENTRADAS, nome)
        if not nome.lower().endswith(".xml"):
            continue
        try:
            raiz = ET.parse(caminho).getroot()
        except ET.ParseError:
            continue
        chave = chave_de(raiz)
        if chave:
            yield chave, raiz, caminho


class Handler(BaseHTTPRequestHandler):
    def responder(self, status, corpo, tipo="application/json; charset=utf-8"):
        dados = corpo if isinstance(corpo, bytes) else json.dumps(corpo, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(dados)))
        self.end_headers()
        self.wfile.write(dados)

    def ler_json(self):
        tamanho = int(self.headers.get("Content-Length") or 0)
        try:
            corpo = json.loads(self.rfile.read(tamanho).decode("utf-8"))
        except (ValueError, UnicodeDecodeError):
            return None
        return corpo if isinstance(corpo, dict) else None

    def autenticado(self):
        esperado = "Basic " + base64.b64encode(f"{EMAIL}:{SENHA}".encode("utf-8")).decode("ascii")
        return self.headers.get("Authorization") == esperado

    def do_CONNECT(self):
        """The HTTPS tunnel of a proxied call: answered here, in TLS, instead of being forwarded."""
        self.send_response(200, "Connection established")
        self.end_headers()
        self.connection = TLS.wrap_socket(self.connection, server_side=True)
        self.rfile, self.wfile = self.connection.makefile("rb"), self.connection.makefile("wb")
        self.close_connection = False

    def do_POST(self):
        caminho = urlsplit(self.path).path
        if caminho == "/Report/Execucao":
            return self.relatorio()
        if caminho != "/invoices":
            return self.responder(404, {"message": "Rota desconhecida."})
        if not self.autenticado():
            return self.responder(401, {"message": "Credenciais inválidas."})
        corpo = self.ler_json()
        if corpo is None or not isinstance(corpo.get("xml"), str) or not corpo.get("document_type"):
            return self.responder(400, {"message": "Corpo deve ser JSON com 'xml' e 'document_type'."})
        dados = corpo["xml"].encode("utf-8")
        try:
            raiz = ET.fromstring(dados)
        except ET.ParseError as erro:
            return self.responder(400, {"message": f"XML malformado: {erro}"})
        chave = chave_de(raiz)
        if not chave:
            return self.responder(400, {"message": "XML sem chave de acesso."})
        seq = texto(raiz, "nSeqEvento")
        nome = re.sub(r"[^\w.-]", "_", f"{corpo['document_type']}_{chave}" + (f"_{seq}" if seq else "")) + ".xml"
        with open(os.path.join(ARMAZENADOS, nome), "wb") as arquivo:
            arquivo.write(dados)
        link = f"http://{self.headers.get('Host')}/armazenados/{nome}"
        return self.responder(200, {"message": "Documento armazenado.", "data": {"link": link, "hash": hashlib.sha256(dados).hexdigest()}})

    def do_GET(self):
        partes = urlsplit(self.path)
        if not self.autenticado():
            return self.responder(401, {"message": "Credenciais inválidas."})
        consulta = {k: v[0] for k, v in parse_qs(partes.query).items()}
        if partes.path.startswith("/armazenados/"):
            caminho = os.path.join(ARMAZENADOS, os.path.basename(partes.path))
            if not os.path.isfile(caminho):
                return self.responder(404, {"message": "Documento não encontrado."})
            with open(caminho, "rb") as arquivo:
                return self.responder(200, arquivo.read(), "application/xml")
        if partes.path == "/invoices/keys":
            try:
                inicio, fim = date.fromisoformat(consulta["date_ini"]), date.fromisoformat(consulta["date_end"])
                limite, ultimo, modelo = int(consulta.get("limit", "30")), consulta.get("last_id", ""), consulta["mod"]
            except (KeyError, ValueError) as erro:
                return self.responder(400, {"message": f"Parâmetros inválidos: {erro}"})
            chaves = sorted(chave for chave, raiz, _ in entradas()
                            if texto(raiz, "mod") == modelo and emissao(raiz) is not None and inicio <= emissao(raiz) <= fim)
            pagina = [c for c in chaves if c > ultimo][:max(limite, 0)]
            return self.responder(200, {"data": {"last_id": pagina[-1] if pagina else ultimo, "count": len(pagina), "invoices": pagina}})
        if partes.path == "/invoices/xml":
            for chave, _, caminho in entradas():
                if chave == consulta.get("invoice_key"):
                    with open(caminho, "rb") as arquivo:
                        return self.responder(200, arquivo.read(), "application/xml")
            return self.responder(404, {"message": "Documento não encontrado."})
        return self.responder(404, {"message": "Rota desconhecida."})

    def relatorio(self):
        if not self.headers.get("X-API-KEY"):
            return self.responder(401, {"message": "X-API-KEY ausente."})
        corpo = self.ler_json()
        faltando = [c for c in CAMPOS_RELATORIO if corpo is None or corpo.get(c) in (None, "")]
        if faltando:
            return self.responder(400, {"message": "Campos obrigatórios ausentes: " + ", ".join(faltando)})
        nome = f"{datetime.now():%Y%m%d%H%M%S%f}_{re.sub(r'[^0-9]', '', str(corpo['cnpj']))}.json"
        with open(os.path.join(RELATORIOS, nome), "w", encoding="utf-8") as arquivo:
            json.dump(corpo, arquivo, ensure_ascii=False)
        return self.responder(200, {"ok": True, "id": nome})


def emissao(raiz):
    valor = texto(raiz, "dhEmi") or texto(raiz, "dEmi")
    try:
        return date.fromisoformat(valor[:10]) if valor else None
    except ValueError:
        return None


if __name__ == "__main__":
    for pasta in (ARMAZENADOS, ENTRADAS, RELATORIOS):
        os.makedirs(pasta, exist_ok=True)
    TLS = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    TLS.load_cert_chain(os.path.join(DADOS, "controle.crt"), os.path.join(DADOS, "controle.key"))
    ThreadingHTTPServer(("127.0.0.1", PORTA), Handler).serve_forever()
