from conftest import esperar, log


def test_sin_archivo_intercambiador_se_registra_en_el_log(iniciar, tmp_path):
    iniciar()
    assert esperar(lambda: 'No se encuentra el archivo: intercambiador.txt' in log(tmp_path))
