#!/usr/bin/env python3
"""Stand-in for SEFAZ's NFC-e authoriser (model 65, homologação), for tests and tries here.

A small HTTP server on 127.0.0.1. Every POST carries one SEFAZ message in the NF-e namespace:
  consStatServ -> retConsStatServ, cStat 107 (service running)
  enviNFe      -> retEnviNFe with protNFe: cStat 100 and a protocol number when the access key's
                  check digit is right, the model is 65 (in the key and in ide/mod), the key matches
                  the ide fields and the items add up to the total; otherwise a rejection with the
                  reason
  envEvento    -> retEnvEvento: cancellation (110111) of an authorised key answers 135; anything
                  else is rejected
When the request has an X-Sim-Fail header (the program's SimFail setting), it is rejected with
that code. Authorised and cancelled keys are kept in memory while the server runs.

Start: python3 stubs/sefaz_nfce.py [port]   (default 5082; the program's default SimUrl is
http://127.0.0.1:5082/nfce)
"""
import sys
import threading
import xml.etree.ElementTree as ET
from datetime import datetime
from decimal import Decimal
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

NS = "http://www.portalfiscal.inf.br/nfe"
Q = "{%s}" % NS
ET.register_namespace("", NS)

lock = threading.Lock()
authorised = {}   # key -> protocol
cancelled = set()
counter = [0]


def protocol(key):
    with lock:
        counter[0] += 1
        return "1" + key[:2] + datetime.now().strftime("%y") + "%010d" % counter[0]


def check_digit(key43):
    total, weight = 0, 2
    for ch in reversed(key43):
        total += int(ch) * weight
        weight = 2 if weight == 9 else weight + 1
    rest = total % 11
    return 0 if rest < 2 else 11 - rest


def text(node, path):
    found = node.find(path)
    return found.text if found is not None and found.text is not None else ""


def money(node, path):
    value = text(node, path)
    return Decimal(value) if value else Decimal("0")


def check_nfe(nfe):
    """(cStat, xMotivo) for a rejection, or None when the NFC-e may be authorised."""
    inf = nfe.find(Q + "infNFe")
    if inf is None:
        return 225, "Rejeição: Falha no Schema XML da NFC-e"
    key = inf.get("Id", "")[3:]
    if len(key) != 44 or not key.isdigit():
        return 225, "Rejeição: Falha no Schema XML da NFC-e (chave de acesso)"
    if check_digit(key[:43]) != int(key[43]):
        return 236, "Rejeição: Chave de Acesso com dígito verificador inválido"
    ide = inf.find(Q + "ide")
    if key[20:22] != "65" or text(ide, Q + "mod") != "65":
        return 247, "Rejeição: Modelo do documento diferente de 65 (NFC-e)"
    if (text(ide, Q + "cUF") != key[:2] or int(text(ide, Q + "serie") or -1) != int(key[22:25])
            or int(text(ide, Q + "nNF") or -1) != int(key[25:34]) or text(inf, Q + "emit/" + Q + "CNPJ") != key[6:20]):
        return 502, "Rejeição: Chave de Acesso não corresponde aos dados da NFC-e"
    dets = inf.findall(Q + "det")
    if not dets:
        return 225, "Rejeição: NFC-e sem itens"
    v_prod = sum(money(d, Q + "prod/" + Q + "vProd") for d in dets)
    v_desc = sum(money(d, Q + "prod/" + Q + "vDesc") for d in dets)
    tot = inf.find(Q + "total/" + Q + "ICMSTot")
    if tot is None or money(tot, Q + "vProd") != v_prod or money(tot, Q + "vDesc") != v_desc \
            or money(tot, Q + "vNF") != v_prod - v_desc:
        return 610, "Rejeição: Total da NF difere do somatório dos valores dos itens"
    with lock:
        if key in authorised:
            return 204, "Rejeição: Duplicidade de NF-e"
    return None


def element(tag, children=(), **attrs):
    node = ET.Element(Q + tag, {k: str(v) for k, v in attrs.items()})
    for name, value in children:
        if isinstance(value, ET.Element):
            node.append(value)
        else:
            ET.SubElement(node, Q + name).text = str(value)
    return node


def now():
    return datetime.now().astimezone().isoformat(timespec="seconds")


def authorise(root, fail):
    amb = text(root, ".//" + Q + "tpAmb") or "2"
    nfe = root.find(Q + "NFe")
    key = (nfe.find(Q + "infNFe").get("Id", "")[3:] if nfe is not None and nfe.find(Q + "infNFe") is not None else "")
    problem = (int(fail), "Rejeição simulada (%s)" % fail) if fail else (check_nfe(nfe) if nfe is not None else (225, "Rejeição: lote sem NFC-e"))
    info = [("tpAmb", amb), ("verAplic", "SIMULADOR"), ("chNFe", key), ("dhRecbto", now())]
    if problem:
        info += [("cStat", problem[0]), ("xMotivo", problem[1])]
    else:
        prot = protocol(key)
        with lock:
            authorised[key] = prot
        info += [("nProt", prot), ("digVal", ""), ("cStat", 100), ("xMotivo", "Autorizado o uso da NF-e")]
    prot_nfe = element("protNFe", [("infProt", element("infProt", info))], versao="4.00")
    return element("retEnviNFe", [("tpAmb", amb), ("verAplic", "SIMULADOR"), ("cStat", 104),
                                  ("xMotivo", "Lote processado"), ("dhRecbto", now()), ("protNFe", prot_nfe)], versao="4.00")


def event(root, fail):
    inf = root.find(".//" + Q + "infEvento")
    key = text(inf, Q + "chNFe") if inf is not None else ""
    kind = text(inf, Q + "tpEvento") if inf is not None else ""
    amb = text(inf, Q + "tpAmb") if inf is not None else "2"
    with lock:
        if fail:
            code, reason = int(fail), "Rejeição simulada (%s)" % fail
        elif kind != "110111":
            code, reason = 489, "Rejeição: tipo de evento não atendido pelo simulador"
        elif key in cancelled:
            code, reason = 573, "Rejeição: Duplicidade de evento"
        elif key not in authorised:
            code, reason = 217, "Rejeição: NF-e não consta na base de dados da SEFAZ"
        elif text(inf, Q + "detEvento/" + Q + "nProt") != authorised[key]:
            code, reason = 222, "Rejeição: Protocolo de Autorização de Uso difere do cadastrado"
        elif len(text(inf, Q + "detEvento/" + Q + "xJust").strip()) < 15:
            code, reason = 225, "Rejeição: justificativa com menos de 15 caracteres"
        else:
            code, reason = 135, "Evento registrado e vinculado a NF-e"
            cancelled.add(key)
    info = [("tpAmb", amb), ("verAplic", "SIMULADOR"), ("cStat", code), ("xMotivo", reason), ("chNFe", key),
            ("tpEvento", kind), ("dhRegEvento", now())]
    if code == 135:
        info.append(("nProt", protocol(key)))
    ret = element("retEvento", [("infEvento", element("infEvento", info))], versao="1.00")
    return element("retEnvEvento", [("tpAmb", amb), ("verAplic", "SIMULADOR"), ("cStat", 128),
                                    ("xMotivo", "Lote de Evento Processado"), ("retEvento", ret)], versao="1.00")


def status(root, fail):
    code, reason = (int(fail), "Rejeição simulada (%s)" % fail) if fail else (107, "Serviço em Operação")
    return element("retConsStatServ", [("tpAmb", text(root, Q + "tpAmb") or "2"), ("verAplic", "SIMULADOR"),
                                       ("cStat", code), ("xMotivo", reason), ("dhRecbto", now())], versao="4.00")


HANDLERS = {"enviNFe": authorise, "envEvento": event, "consStatServ": status}


class Sefaz(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            root = ET.fromstring(body)
        except ET.ParseError:
            return self.answer(400, b"XML mal formado")
        handler = HANDLERS.get(root.tag.replace(Q, ""))
        if handler is None:
            return self.answer(400, b"Mensagem desconhecida")
        fail = (self.headers.get("X-Sim-Fail") or "").strip()
        self.answer(200, ET.tostring(handler(root, fail), encoding="utf-8"), "application/xml; charset=utf-8")

    def answer(self, code, data, kind="text/plain; charset=utf-8"):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5082
    ThreadingHTTPServer(("127.0.0.1", port), Sefaz).serve_forever()
