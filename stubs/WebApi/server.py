# A stand-in for the product's Web API and portal, NOT the product's Web API: it serves only what the user
# import (ConsumidorImportacaoUsuarioProcessar) calls, answers from what was posted, keeps its state in memory,
# and writes a journal line (JSON) for every request.
#   POST {base}token                          client-credentials sign-in: a bearer token for the configured
#                                             client id and secret, else 400 {"error":"invalid_client"}
#   POST {base}api/integrar/importacaoEmMassa  needs the bearer token; each posted user is registered (first
#                                             time: RegistrosCadastrados, again: RegistrosAlterados) or
#                                             rejected (RegistrosComErro) when its name, login or document
#                                             is missing; the answer is a ResultadoDaIntegracaoDTO
#   GET  .../Admin/Relatorios/RecriarArvoreDepartamentos and .../RecriarArvorePublicosAlvo: 200
# Usage: python3 stubs/WebApi/server.py PORT CLIENT_ID CLIENT_SECRET [JOURNAL_FILE]
import itertools, json, secrets, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PREFIXO_ERRO = 'Ocorreu um erro durante a integração do usuário: '
OBRIGATORIOS = (('Nome', 'O nome é obrigatório.'), ('Login', 'O login é obrigatório.'),
                ('Documento', 'O documento é obrigatório.'))


class Estado:
    def __init__(self, client_id, client_secret, journal):
        self.client_id, self.client_secret = client_id, client_secret
        self.tokens, self.usuarios = set(), set()
        self.lock, self.seq = threading.Lock(), itertools.count(1)
        self.journal = open(journal, 'a', encoding='utf-8') if journal else None

    def registre(self, **linha):
        with self.lock:
            linha = dict(seq=next(self.seq), **linha)
            if self.journal:
                self.journal.write(json.dumps(linha, ensure_ascii=False) + '\n')
                self.journal.flush()


def falta(usuario, campo):
    if campo == 'Documento':
        documento = usuario.get('Documento') or {}
        return not str(documento.get('Numero') or '').strip()
    return not str(usuario.get(campo) or '').strip()


def integre(estado, usuarios):
    """The answer to one batch, computed from the posted users."""
    resultado = {'ErroGeral': None, 'RegistrosCadastrados': [], 'RegistrosAlterados': [], 'RegistrosComErro': []}
    for usuario in usuarios:
        dados = {k: v for k, v in usuario.items() if k != 'Senha'}
        erros = [{'MensagemDeErro': PREFIXO_ERRO + texto} for campo, texto in OBRIGATORIOS if falta(usuario, campo)]
        if erros:
            resultado['RegistrosComErro'].append({'Registro': {'Dados': dados}, 'Erros': erros})
            continue
        chave = (usuario['Documento'].get('Tipo'), usuario['Documento']['Numero'])
        with estado.lock:
            novo = chave not in estado.usuarios
            estado.usuarios.add(chave)
        resultado['RegistrosCadastrados' if novo else 'RegistrosAlterados'].append({'Dados': dados})
    return resultado


class Pedido(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def log_message(self, *args):
        pass

    def responda(self, status, corpo, registrado):
        dados = json.dumps(corpo, ensure_ascii=False).encode('utf-8') if not isinstance(corpo, bytes) else corpo
        self.send_response(status)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(dados)))
        self.end_headers()
        self.wfile.write(dados)
        self.server.estado.registre(method=self.command, path=self.path, status=status, **registrado)

    def do_GET(self):
        caminho = urlsplit(self.path).path
        if caminho.endswith('/Admin/Relatorios/RecriarArvoreDepartamentos') or \
                caminho.endswith('/Admin/Relatorios/RecriarArvorePublicosAlvo'):
            return self.responda(200, {'Sucesso': True}, {})
        self.responda(404, {'Message': 'Not found.'}, {})

    def do_POST(self):
        estado = self.server.estado
        caminho = urlsplit(self.path).path
        texto = self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode('utf-8')
        if caminho.endswith('/token'):
            form = {k: v[0] for k, v in parse_qs(texto).items()}
            registrado = {'body': dict(form, client_secret='***') if 'client_secret' in form else form}
            if form.get('grant_type') != 'client_credentials' or form.get('client_id') != estado.client_id \
                    or form.get('client_secret') != estado.client_secret:
                return self.responda(400, b'{"error":"invalid_client"}', registrado)
            token = secrets.token_hex(16)
            with estado.lock:
                estado.tokens.add(token)
            return self.responda(200, {'access_token': token, 'token_type': 'bearer', 'expires_in': 3600}, registrado)
        if caminho.endswith('/api/integrar/importacaoEmMassa'):
            try:
                corpo = json.loads(texto)
            except ValueError:
                return self.responda(400, {'Message': 'The request is invalid.'}, {'body': texto})
            registrado = {'body': corpo}
            esquema, _, token = (self.headers.get('Authorization') or '').partition(' ')
            if esquema.lower() != 'bearer' or token not in estado.tokens:
                return self.responda(401, {'Message': 'Authorization has been denied for this request.'}, registrado)
            if not isinstance(corpo, dict) or not isinstance(corpo.get('Dados'), list) or \
                    not all(isinstance(u, dict) and isinstance(u.get('Documento') or {}, dict) for u in corpo['Dados']):
                return self.responda(400, {'Message': 'The request is invalid.'}, registrado)
            return self.responda(200, integre(estado, corpo['Dados']), registrado)
        self.responda(404, {'Message': 'Not found.'}, {'body': texto})


def main():
    porta, client_id, client_secret = sys.argv[1:4]
    servidor = ThreadingHTTPServer(('127.0.0.1', int(porta)), Pedido)
    servidor.daemon_threads = True
    servidor.estado = Estado(client_id, client_secret, sys.argv[4] if len(sys.argv) > 4 else None)
    print('ready', flush=True)
    servidor.serve_forever()


if __name__ == '__main__':
    main()
