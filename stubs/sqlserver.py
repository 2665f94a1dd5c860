# Stand-in for SQL Server: it is not Microsoft's server. It speaks only the TDS that
# the service's SqlClient sends (PRELOGIN, LOGIN7, RPC) and runs SPR_UDP_ENMASCARARDATOS
# on the tables of a SQLite file.
# Use: python3 stubs/sqlserver.py <port> <sqlite file>
import re
import socketserver
import sqlite3
import struct
import sys


def b_varchar(s):
    return bytes([len(s)]) + s.encode('utf-16-le')


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(kind, status):
    return bytes([kind]) + struct.pack('<HHQ', status, 0, 0)


def enmascarar(valor):
    return None if valor is None else re.sub(r'[^\W_]', 'X', str(valor))


class Conexion(socketserver.BaseRequestHandler):
    def recibir(self, n):
        datos = b''
        while len(datos) < n:
            parte = self.request.recv(n - len(datos))
            if not parte:
                raise EOFError
            datos += parte
        return datos

    def mensaje(self):
        cuerpo = b''
        while True:
            tipo, estado, largo = struct.unpack('>BBH', self.recibir(8)[:4])
            cuerpo += self.recibir(largo - 8)
            if estado & 1:
                return tipo, cuerpo

    def enviar(self, tipo, cuerpo):
        self.request.sendall(struct.pack('>BBHHBB', tipo, 1, len(cuerpo) + 8, 0, 1, 0) + cuerpo)

    def handle(self):
        try:
            while True:
                tipo, cuerpo = self.mensaje()
                if tipo == 0x12:
                    # VERSION and ENCRYPTION = NOT_SUP
                    self.enviar(4, b'\x00\x00\x0b\x00\x06\x01\x00\x11\x00\x01\xff' + bytes([16, 0, 0, 0, 0, 0, 2]))
                elif tipo == 0x10:
                    # ENVCHANGE database, ENVCHANGE SQL collation, LOGINACK (TDS 7.4), DONE; the login is not checked
                    self.enviar(4, token(0xE3, b'\x01' + b_varchar('master') + b_varchar('master'))
                                + token(0xE3, b'\x07\x05\x09\x04\xd0\x00\x34\x00')
                                + token(0xAD, b'\x01\x74\x00\x00\x04' + b_varchar('sqlserver.py') + b'\x10\x00\x00\x00')
                                + done(0xFD, 0))
                elif tipo == 0x03:
                    self.enviar(4, self.rpc(cuerpo))
        except (EOFError, ConnectionError):
            pass

    def rpc(self, cuerpo):
        pos = struct.unpack_from('<I', cuerpo)[0]
        largo = struct.unpack_from('<H', cuerpo, pos)[0]
        procedimiento = cuerpo[pos + 2:pos + 2 + 2 * largo].decode('utf-16-le')
        pos += 4 + 2 * largo
        parametros = {}
        while pos < len(cuerpo):
            largo = cuerpo[pos]
            nombre = cuerpo[pos + 1:pos + 1 + 2 * largo].decode('utf-16-le')
            pos += 1 + 2 * largo + 2  # status, type 0xE7
            pos += 2 + 5  # max length, collation
            largo = struct.unpack_from('<H', cuerpo, pos)[0]
            parametros[nombre] = None if largo == 0xFFFF else cuerpo[pos + 2:pos + 2 + largo].decode('utf-16-le')
            pos += 2 + (0 if largo == 0xFFFF else largo)
        try:
            if procedimiento != 'SPR_UDP_ENMASCARARDATOS':
                raise sqlite3.OperationalError('Could not find stored procedure ' + procedimiento)
            with sqlite3.connect(self.server.archivo) as db:
                db.create_function('enmascarar', 1, enmascarar)
                for columna in parametros['@PI_COLUMNAS'].split(','):
                    columna = columna.strip()
                    db.execute('UPDATE [%s] SET [%s] = enmascarar([%s])' % (parametros['@PI_NOMBRE_TABLA'], columna, columna))
            return b'\x79\x00\x00\x00\x00' + done(0xFE, 0)
        except sqlite3.Error as ex:
            texto = str(ex)
            error = (struct.pack('<IBBH', 50000, 1, 16, len(texto)) + texto.encode('utf-16-le')
                     + b_varchar('sqlserver.py') + b_varchar(procedimiento) + struct.pack('<I', 1))
            return token(0xAA, error) + done(0xFE, 2)


if __name__ == '__main__':
    servidor = socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Conexion)
    servidor.archivo = sys.argv[2]
    servidor.daemon_threads = True
    servidor.serve_forever()
