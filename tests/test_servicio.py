import sqlite3

from conftest import esperar, log


def test_sin_archivo_intercambiador_se_registra_en_el_log(iniciar, tmp_path):
    iniciar()
    assert esperar(lambda: 'No se encuentra el archivo: intercambiador.txt' in log(tmp_path))


def tabla(archivo):
    with sqlite3.connect(archivo) as db:
        return db.execute('SELECT * FROM Clientes ORDER BY Id').fetchall()


def test_solicitud_enmascara_las_columnas_y_cierra_con_0(iniciar, sqlserver, tmp_path):
    conexion, archivo = sqlserver
    iniciar('0|%s|Clientes|Nombre' % conexion, '1|%s|Clientes|Nombre,Email' % conexion)
    intercambiador = tmp_path / 'intercambiador.txt'
    assert esperar(lambda: intercambiador.read_text() == '0|%s|Clientes|Nombre,Email\n' % conexion)
    assert tabla(archivo) == [(1, 'XXX XXXXX', 'XXX@XXXXXX.XX'), (2, 'XXXX X', None)]
    assert 'PROCESO INICIADO : [TABLA] = Clientes' in log(tmp_path)
    assert 'Fichero de intercambiador actualizado' in log(tmp_path)


def test_estado_distinto_de_1_no_toca_archivo_ni_tabla(iniciar, sqlserver, tmp_path):
    conexion, archivo = sqlserver
    linea = '0|%s|Clientes|Nombre,Email\n' % conexion
    iniciar(linea.strip())
    assert esperar(lambda: 'Se esta ejecutando un proceso actualmente: [TABLA] = Clientes' in log(tmp_path))
    assert (tmp_path / 'intercambiador.txt').read_text() == linea
    assert tabla(archivo) == [(1, 'Ana Pérez', 'ana@correo.es'), (2, 'Luis 2', None)]


def test_error_del_procedimiento_deja_estado_2_y_su_mensaje_en_el_log(iniciar, sqlserver, tmp_path):
    conexion, _ = sqlserver
    iniciar('1|%s|Nope|Nombre' % conexion)
    assert esperar(lambda: 'no such table: Nope' in log(tmp_path))
    assert (tmp_path / 'intercambiador.txt').read_text() == '2|%s|Nope|Nombre\n' % conexion
