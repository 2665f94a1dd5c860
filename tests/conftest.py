import pathlib
import subprocess
import time

import pytest

EXE = pathlib.Path(__file__).resolve().parent.parent / 'src/EnmascaradorService/bin/Debug/net48/EnmascaradorService.exe'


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
