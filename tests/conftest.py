import pathlib
import socket
import sqlite3
import subprocess
import sys
import time

import pytest

RAIZ = pathlib.Path(__file__).resolve().parent.parent
EXE = RAIZ / 'src/EnmascaradorService/bin/Debug/net48/EnmascaradorService.exe'


def esperar(condicion, segundos=30):
    fin = time.monotonic() + segundos
    while not condicion() and time.monotonic() < fin:
        time.sleep(0.5)
    return condicion()


def log(carpeta):
    logs = carpeta / 'C:\\Enmascarador_Logs\\'
    return ''.join(p.read_text() for p in logs.glob('*.txt')) if logs.exists() else ''


@pytest.fixture
def iniciar(tmp_path):
    """Writes the given lines to the exchange file, then starts the built service in tmp_path as README says."""
    lock = tmp_path / 'enmascarador.lock'

    def iniciar(*lineas):
        if lineas:
            (tmp_path / 'intercambiador.txt').write_text(''.join(linea + '\n' for linea in lineas))
        subprocess.run(['mono-service', '-d:%s' % tmp_path, '-l:%s' % lock, str(EXE)], check=True, timeout=30)
    yield iniciar
    if esperar(lock.exists, 10):
        subprocess.run(['kill', lock.read_text().strip()])


@pytest.fixture
def sqlserver(tmp_path):
    """Table Clientes in a SQLite file, served by the SQL Server stand-in on a free loopback port; yields (connection string, db file)."""
    archivo = tmp_path / 'datos.db'
    with sqlite3.connect(archivo) as db:
        db.execute('CREATE TABLE Clientes(Id INTEGER, Nombre TEXT, Email TEXT)')
        db.executemany('INSERT INTO Clientes VALUES (?, ?, ?)', [(1, 'Ana Pérez', 'ana@correo.es'), (2, 'Luis 2', None)])
    with socket.socket() as s:
        s.bind(('127.0.0.1', 0))
        puerto = s.getsockname()[1]
    stub = subprocess.Popen([sys.executable, str(RAIZ / 'stubs/sqlserver.py'), str(puerto), str(archivo)])

    def escucha():
        with socket.socket() as s:
            return s.connect_ex(('127.0.0.1', puerto)) == 0
    assert esperar(escucha, 10)
    yield 'Server=127.0.0.1,%d;User ID=sa;Password=x;Encrypt=false' % puerto, archivo
    stub.kill()
    stub.wait(10)
