#!/usr/bin/env python3
# Reemplazo del servidor de diagnóstico de VelmeRa (el servicio en línea que recibe los datos de
# FormDiagnosticoIA y los logs de MainForm.SubirLogIntermedio). Sin IA: responde con el
# diagnóstico por reglas del taller, calculado con los datos recibidos.
#   python3 stubs/servidor-diagnostico/servidor.py [--puerto 4380] [--token T] [--carpeta DIR] [--demora S]
# También VELMERA_PUERTO, VELMERA_TOKEN, VELMERA_CARPETA, VELMERA_DEMORA.
import argparse
import json
import os
import tempfile
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SECCIONES = ["DIAGNÓSTICO", "QUÉ ESTÁ FALLANDO", "QUÉ HACER AHORA", "QUÉ COMPRAR O CAMBIAR", "CUIDADOS"]
trabajos = {}
bloqueo = threading.Lock()


def num(v, defecto=-1.0):
    return float(v) if isinstance(v, (int, float)) and not isinstance(v, bool) else defecto


def nombres(procs, clave, unidad):
    return ", ".join("%s (%s %s)" % (p.get("nombre"), round(num(p.get(clave), 0)), unidad) for p in procs)


def diagnosticar(d):
    """Reglas del taller: devuelve el texto con las cinco secciones."""
    falla, hacer, comprar, resumen = [], [], [], []
    cpu = num((d.get("cpu") or {}).get("uso", {}).get("promedio"))
    nucleos = int(num((d.get("cpu") or {}).get("nucleos"), 1)) or 1
    ram = d.get("ram") or {}
    ram_uso, ram_total = num((ram.get("uso") or {}).get("promedio")), num(ram.get("total_gb"))
    procs_cpu = d.get("procesos_cpu") or []
    procs_ram = d.get("procesos_ram") or []
    # Un programa pesa si usa el 15 % del procesador o casi un núcleo entero todo el tiempo.
    pesados = [p for p in procs_cpu
               if num(p.get("cpu_porcentaje"), 0) >= 15 or num(p.get("cpu_porcentaje"), 0) * nucleos / 100 >= 0.8]

    if cpu >= 80:
        quien = pesados or procs_cpu[:3]
        falla.append("El procesador estuvo al %d %% de media durante la medición: el equipo no da abasto."
                     " Lo que más lo usa: %s." % (cpu, nombres(quien, "cpu_porcentaje", "%") or "no se identificó"))
        comprar.append("Si ese uso es el trabajo normal del cliente, un procesador (o equipo) más potente.")
    elif pesados:
        falla.append("Hay programas que cargan mucho el procesador: %s." % nombres(pesados, "cpu_porcentaje", "%"))
    if pesados:
        hacer.append("Cierre o desinstale %s si no hace falta; si no lo conoce, páselo por el antivirus."
                     % ", ".join(p.get("nombre") for p in pesados))

    if ram_uso >= 85:
        falla.append("La memoria RAM está casi llena (%d %% de %s GB). La ocupan sobre todo: %s."
                     % (ram_uso, ram_total, nombres(procs_ram[:3], "ram_mb", "MB")))
        hacer.append("Cierre los programas que no use, sobre todo %s." % ", ".join(p.get("nombre") for p in procs_ram[:3]))
    if 0 < ram_total < 8:
        falla.append("Tiene solo %s GB de RAM: es poco para Windows 10/11 con un navegador moderno." % ram_total)
        comprar.append("Ampliar la RAM a 8 GB como mínimo (16 GB si usa muchos programas a la vez).")
    elif ram_uso >= 85 and ram_total < 16:
        comprar.append("Ampliar la RAM a 16 GB.")

    disco = num((d.get("disco") or {}).get("promedio"))
    if disco >= 80:
        falla.append("El disco estuvo ocupado el %d %% del tiempo: las lecturas y escrituras frenan todo." % disco)
        if any(str(x.get("tipo", "")).startswith("HDD") for x in d.get("discos_salud") or []):
            comprar.append("Cambiar el disco mecánico (HDD) por un SSD: es la mejora de velocidad más notable.")
    gpu = num((d.get("gpu") or {}).get("promedio"))
    if gpu >= 90:
        falla.append("La tarjeta gráfica estuvo al %d %% de media." % gpu)

    for x in d.get("discos_salud") or []:
        estado, motivos = x.get("estado"), "; ".join(x.get("motivos") or []) or "sin detalle"
        nombre = "%s %s %s" % (x.get("modelo", ""), x.get("tipo", ""), x.get("capacidad", ""))
        if estado == "Malo":
            falla.append("El disco %s está en mal estado (%s)." % (nombre.strip(), motivos))
            hacer.append("Haga YA una copia de seguridad de los datos del cliente del disco %s." % x.get("modelo", ""))
            comprar.append("Reemplazar el disco %s por uno nuevo (mejor un SSD)." % x.get("modelo", ""))
        elif estado == "Precaución":
            falla.append("El disco %s pide precaución (%s)." % (nombre.strip(), motivos))
            hacer.append("Copia de seguridad de los datos y vigile ese disco en las próximas revisiones.")
            comprar.append("Ir planificando el cambio del disco %s." % x.get("modelo", ""))

    t = d.get("termico")
    if isinstance(t, dict):
        if t.get("se_frena"):
            falla.append("En el test térmico el procesador se frena: al final rinde un %s %% menos que al"
                         " principio (calor o falta de energía)." % t.get("caida_porcentaje"))
            hacer.append("Limpieza interna: polvo de ventiladores y disipador, y cambio de pasta térmica.")
            comprar.append("Pasta térmica" + (" y una base refrigerante para la laptop." if d.get("es_laptop") else
                                              "; si el ventilador hace ruido o gira poco, cambiarlo."))
        else:
            resumen.append("En el test térmico el procesador mantuvo su rendimiento (sin frenado por calor).")
        if t.get("gpu"):
            resumen.append("GPU en el test térmico: %s." % t.get("gpu"))

    inicio = d.get("programas_inicio") or []
    if len(inicio) >= 8:
        falla.append("Arrancan %d programas con Windows (%s...): alargan el arranque y ocupan memoria."
                     % (len(inicio), ", ".join(p.get("nombre", "") for p in inicio[:5])))
        hacer.append("Desactive en el Administrador de tareas > Inicio los programas que no hagan falta al encender.")

    if falla:
        resumen.insert(0, "Se encontró 1 problema que explica la lentitud o pone en riesgo el equipo." if len(falla) == 1
                       else "Se encontraron %d problemas que explican la lentitud o ponen en riesgo el equipo." % len(falla))
    else:
        resumen.insert(0, "El equipo está sano: en la medición no se encontró nada que lo frene ni lo ponga en riesgo.")
    resumen.append("Medido: CPU %d %% de media (%d núcleos), RAM %d %% de %s GB, %d procesos."
                   % (cpu, nucleos, ram_uso, ram_total, int(num(d.get("procesos_totales"), 0))))
    avisos = d.get("avisos_recoleccion") or []
    if avisos:
        resumen.append("No se pudo medir: " + "; ".join(a.rstrip(".") for a in avisos) + ".")

    cuidados = ["Limpieza interna cada 6 a 12 meses y no tapar las rejillas de ventilación.",
                "Windows y el antivirus al día; copias de seguridad periódicas de lo importante."]
    if d.get("es_laptop"):
        cuidados.append("Use la laptop sobre una superficie dura y no la deje siempre al 100 % enchufada.")
    texto = [SECCIONES[0]] + resumen
    texto += [SECCIONES[1]] + (["- " + f for f in falla] or ["- Nada: no se encontraron fallas."])
    texto += [SECCIONES[2]] + (["- " + h for h in hacer] or ["- Nada urgente: puede seguir usando el equipo como hasta ahora."])
    texto += [SECCIONES[3]] + (["- " + c for c in comprar] or ["- Nada por ahora."])
    texto += [SECCIONES[4]] + ["- " + c for c in cuidados]
    return "\n".join(texto)


class Manejador(BaseHTTPRequestHandler):
    def responder(self, codigo, cuerpo):
        datos = json.dumps(cuerpo, ensure_ascii=False).encode("utf-8")
        self.send_response(codigo)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(datos)))
        self.end_headers()
        self.wfile.write(datos)

    def guardar(self, nombre, cuerpo):
        with open(os.path.join(self.server.carpeta, nombre), "wb") as f:
            f.write(cuerpo)

    def do_POST(self):
        cuerpo = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            if self.path == "/api/velmera/diagnostico_ia":
                if self.headers.get("X-User-Token") != self.server.token:
                    return self.responder(403, {"mensaje": "Sesión no válida: vuelva a iniciar sesión en VelmeRa."})
                datos = json.loads(cuerpo)["datos"]
                id_ = uuid.uuid4().hex
                self.guardar("diagnostico-%s.json" % id_, cuerpo)
                with bloqueo:
                    trabajos[id_] = {"inicio": time.time(), "respuesta": diagnosticar(datos)}
                return self.responder(200, {"id": id_})
            if self.path == "/api/velmera/diagnostico_ia/estado":
                with bloqueo:
                    t = trabajos.get(json.loads(cuerpo).get("id"))
                if t is None:
                    return self.responder(404, {"mensaje": "No hay ningún diagnóstico con ese id en el servidor."})
                pasados = time.time() - t["inicio"]
                if pasados < self.server.demora:
                    return self.responder(200, {"estado": "procesando", "etapa": "Analizando los datos del equipo"})
                return self.responder(200, {"estado": "listo", "respuesta": t["respuesta"], "motor": "reglas",
                                            "modelo": "", "segundos": round(self.server.demora, 1)})
            if self.path == "/api/velmera/log":
                self.guardar("log-%s-%s.json" % (time.strftime("%Y%m%d-%H%M%S"), uuid.uuid4().hex[:6]), cuerpo)
                return self.responder(200, {"ok": True})
            self.responder(404, {"mensaje": "Ruta desconocida"})
        except (ValueError, KeyError, TypeError, AttributeError) as e:
            self.responder(400, {"mensaje": "Datos no válidos: %s" % e})


def main():
    a = argparse.ArgumentParser(description="Reemplazo del servidor de diagnóstico de VelmeRa")
    a.add_argument("--puerto", type=int, default=int(os.environ.get("VELMERA_PUERTO", "4380")))
    a.add_argument("--token", default=os.environ.get("VELMERA_TOKEN", "taller-velmera"))
    a.add_argument("--carpeta", default=os.environ.get("VELMERA_CARPETA",
                                                       os.path.join(tempfile.gettempdir(), "velmera-servidor")))
    a.add_argument("--demora", type=float, default=float(os.environ.get("VELMERA_DEMORA", "4")))
    args = a.parse_args()
    os.makedirs(args.carpeta, exist_ok=True)
    srv = ThreadingHTTPServer(("127.0.0.1", args.puerto), Manejador)
    srv.token, srv.carpeta, srv.demora = args.token, args.carpeta, args.demora
    print("Servidor de diagnóstico en http://localhost:%d (lo recibido queda en %s)" % (args.puerto, args.carpeta), flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
