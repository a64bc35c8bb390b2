using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelmeRa
{
    // Servidor HTTPS embebido para la calibración remota de colores con el celular.
    // El celular hace de sensor (fotómetro con la cámara): mide cada patrón que aparece en la pantalla
    // y pasa las lecturas al PC, que calcula la corrección (GammaRampControl) y la guarda en un perfil
    // de color ICC del monitor. Sesión: begin, show_pattern, prueba_rampa, build_lut, finish|abort.
    // Respuestas del servidor: {"ok":true,...} o {"ok":false,"error":...} con el código del error.
    // Si se cancela (Esc o clic sobre el patrón) se restauran los colores anteriores.
    // Puertos 8443-8450, un certificado autofirmado con las IP de la LAN y una regla de firewall
    // limitada a la subred local.
    internal class CalibracionServer
    {
        /// <summary>
        /// Name of the inbound allow rule. AbrirFirewall deletes any rule with this name before
        /// adding it again, and BorrarReglaFirewall deletes by the same name on failure and on
        /// stop, so every rule carrying this name is treated as this server's own.
        /// </summary>
        private const string ReglaFirewall = "VelmeRa Calibracion Colores";
        /// <summary>
        /// Candidate ports, tried in ascending order by Iniciar. The same range is written into the
        /// firewall rule's localport, so whichever port is bound is already covered by the rule.
        /// </summary>
        private const int PuertoMin = 8443, PuertoMax = 8450;
        // Cuánto tiempo sin peticiones del celular se espera antes de cancelar por inactividad: el celular
        // manda un "latido" cada 5 s mientras su página está abierta y visible, así que 20 s sin latir
        // (ni llegar a ninguna otra petición) significan pestaña, pantalla o red caída. Cancela la
        // calibración en curso y quita el patrón de la pantalla.
        private const int InactividadMs = 20000;
        // Token de acceso compartido PC <-> celular. Se muestra en el QR en la URL.
        private static string _token;
        private static X509Certificate2 _cert;        // autofirmado con SAN de las IP de la LAN
        /// <summary>
        /// The IP strings the current certificate was issued for. PrepararCertificado reuses _cert
        /// while every current LAN IP is in this set, and it is guarded by _lockCert together with
        /// _cert.
        /// </summary>
        private static HashSet<string> _certIps;
        /// <summary>
        /// Listening socket. Stopping it from Detener makes the blocking AcceptTcpClient in
        /// BucleAceptar throw, which ends that loop.
        /// </summary>
        private TcpListener _tcp;
        /// <summary>
        /// Background accept thread. As a background thread it does not keep the process alive on
        /// exit.
        /// </summary>
        private Thread _hilo;
        /// <summary>
        /// Run flag read by the accept loop, the relay loop and the watchdog on other threads. It
        /// is volatile so that the write in Detener is seen by them without a lock.
        /// </summary>
        private volatile bool _run;
        /// <summary>
        /// Form whose UI thread creates and shows the PatternWindow, through Invoke in the
        /// show_pattern handler.
        /// </summary>
        private readonly Form _owner;
        private PatternWindow _pattern;               // ventana del patrón a pantalla completa
        private System.Threading.Timer _vigia;        // vigilancia de inactividad del celular
        /// <summary>
        /// Elapsed milliseconds on _reloj at the last request that carried a valid token. It is
        /// written with Interlocked.Exchange and read with Interlocked.Read, so the 64-bit value is
        /// never torn between the request threads and the timer thread.
        /// </summary>
        private long _ultimaPeticion;
        /// <summary>
        /// Reentrancy guard for Vigilar: 1 while a tick is running, 0 otherwise. It is swapped
        /// atomically so that overlapping timer callbacks skip their work.
        /// </summary>
        private int _vigilando;
        /// <summary>
        /// Becomes true on the first request with a valid token after Iniciar. Until then Vigilar
        /// may log the "no phone has connected yet" hint.
        /// </summary>
        private volatile bool _huboPeticion;
        /// <summary>
        /// Makes sure the "no phone yet" hint is logged at most once per start; Iniciar resets it.
        /// </summary>
        private volatile bool _avisoSinPeticion;
        private volatile bool _canceladoEnPc;        // la calibración se canceló tapando el patrón en el PC; hay que avisar al celular
        private const string HostPuente = "https://puente.example";
        /// <summary>
        /// Sent next to the token in every relay call built by CamposSala.
        /// </summary>
        private static string _secretoPuente;
        /// <summary>
        /// Relay long-poll thread, started by Iniciar only when PorPuente is true.
        /// </summary>
        private Thread _hiloPuente;
        /// <summary>
        /// Set by the first relayed request, so the "connected through the relay" line is logged
        /// once per start.
        /// </summary>
        private volatile bool _celularPorPuente;
        /// <summary>
        /// When true, Iniciar and /api/begin try to switch off HDR or automatic color management
        /// before complaining. A refusal by Windows then turns the error code sent to the phone
        /// into hdr_bloqueado or acm_bloqueado.
        /// </summary>
        public bool PermisoApagarModoColor;
        /// <summary>
        /// Set once /api/finish has installed the result. Detener reads it to leave switched-off
        /// color modes off instead of restoring them.
        /// </summary>
        private volatile bool _calibracionExitosa;
        /// <summary>
        /// Optional listener that receives every Log line as "[estado] detalle". Exceptions it
        /// throws are swallowed in Log.
        /// </summary>
        public Action<string> AlMensaje;
        private const bool PuenteHabilitado = false;

        /// <summary>
        /// Port actually bound by Iniciar, the first free one in PuertoMin..PuertoMax.
        /// </summary>
        public int Puerto { get; private set; }
        /// <summary>
        /// LAN address the phone opens, including the token as parameter t. Iniciar builds it only
        /// after binding, because the port is part of it.
        /// </summary>
        public string UrlLan { get; private set; }
        /// <summary>
        /// Address chosen by ObtenerIpsLan. It goes into UrlLan and into the watchdog's "same
        /// Wi-Fi" hint.
        /// </summary>
        public string IpPrincipal { get; private set; }
        /// <summary>
        /// True when Iniciar managed to open the relay link. It decides both UrlQr and whether the
        /// relay loop runs.
        /// </summary>
        public bool PorPuente { get; private set; }
        /// <summary>
        /// Relay address for the phone, carrying the same token as the LAN address.
        /// </summary>
        public string UrlPuente { get { return HostPuente + "/calib/?t=" + _token; } }
        /// <summary>
        /// Address to encode in the QR: the relay one when the relay is open, otherwise the LAN
        /// one.
        /// </summary>
        public string UrlQr { get { return PorPuente ? UrlPuente : UrlLan; } }

        /// <summary>
        /// Remote IPs that completed a TLS handshake since the last Iniciar, so that "phone
        /// connected from" is logged once per address. It is locked because handlers run on pool
        /// threads.
        /// </summary>
        private readonly HashSet<string> _ipsVistas = new HashSet<string>();
        /// <summary>
        /// Record of the color modes this server switched off. Alguno tells whether there is
        /// anything to restore on failure or stop.
        /// </summary>
        private readonly DetectorHdr.Apagado _apagado = new DetectorHdr.Apagado();

        /// <summary>
        /// All usable IPv4 addresses, with the principal one first. All of them go into the
        /// certificate's subject alternative names.
        /// </summary>
        public List<string> IpsLan { get; private set; } = new List<string>();
        /// <summary>
        /// Human-readable reason for the last failed Iniciar. It is cleared at the start of every
        /// call.
        /// </summary>
        public string Motivo { get; private set; } = "";

        /// <summary>
        /// Only stores the owner form. No socket, thread or certificate exists until Iniciar runs.
        /// </summary>
        public CalibracionServer(Form owner) {
            _owner = owner;
        }

        /// <summary>
        /// Makes the access token from 16 bytes of a cryptographic random generator, written as 32
        /// lowercase hex characters; for example, the byte 0x0A becomes "0a". Because the token is
        /// hex only, it can go into URLs and into hand-built JSON without escaping.
        /// </summary>
        private static string GenerarToken() {
            byte[] datos = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
                rng.GetBytes(datos);
            }
            StringBuilder sb = new StringBuilder(32);
            foreach (byte x in datos) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Starts the server and reports success as a bool, with the failure reason left in Motivo.
        /// The order matters: the certificate and token must exist before the accept thread can
        /// handshake and before UrlLan is built, and the idle clock is reset before the watchdog's
        /// first tick. The catch block undoes each step that may have run.
        /// </summary>
        public bool Iniciar() {
            Motivo = "";
            try {
                string principal;
                // principal comes back as the first element of ips.
                List<string> ips = ObtenerIpsLan(out principal);
                IpPrincipal = principal;
                IpsLan = ips;
                // Also creates the static token on the first start, which UrlLan below depends on.
                PrepararCertificado(ips);
                string notaFirewall;
                // The firewall result only changes the log message. The server still starts when
                // netsh fails, because a phone on some networks can connect anyway.
                bool firewallAbierto = AbrirFirewall(out notaFirewall);
                _tcp = null;
                // Stops at the first port that binds. For example, with 8443 and 8444 taken by
                // other programs, the loop binds 8445 and Puerto becomes 8445.
                for (int p = PuertoMin; p <= PuertoMax && _tcp == null; p++) {
                    // Listens on every interface, so any address in IpsLan reaches it.
                    // ExclusiveAddressUse keeps another socket from binding the same port
                    // alongside.
                    TcpListener escucha = new TcpListener(IPAddress.Any, p) { ExclusiveAddressUse = true };
                    try {
                        escucha.Start();
                        _tcp = escucha;
                        Puerto = p;
                    } catch (SocketException) {
                        // Releases the socket of the listener that failed to start before the next
                        // port is tried.
                        try { escucha.Stop(); } catch {}
                    }
                }
                // All eight ports are busy. The rule just added is removed again, since nothing
                // will listen on it.
                if (_tcp == null) {
                    BorrarReglaFirewall();
                    Motivo = "los puertos " + PuertoMin.ToString() + "-" + PuertoMax.ToString() + " están ocupados por otro programa";
                    Log("ERROR", "No se pudo iniciar el servidor de colores: " + Motivo);
                    return false;
                }
                // The token travels as query parameter t, which Enrutar compares exactly with the
                // stored token.
                UrlLan = "https://" + principal + ":" + Puerto.ToString() + "/?t=" + _token;
                // Restarts the idle clock from now, so that neither the 60 s hint nor the 20 s
                // timeout counts time from before this start.
                Interlocked.Exchange(ref _ultimaPeticion, _reloj.ElapsedMilliseconds);
                _huboPeticion = false;
                _avisoSinPeticion = false;
                _canceladoEnPc = false;
                // Cleared so that a phone reconnecting after a restart is logged again.
                lock (_ipsVistas) { _ipsVistas.Clear(); }
                // Set before the thread starts, because BucleAceptar exits as soon as it reads
                // false.
                _run = true;
                _hilo = new Thread(BucleAceptar) { IsBackground = true, Name = "VelmeRa-Colores" };
                _hilo.Start();
                // First tick after 2 s, then every 2 s. With InactividadMs at 20000, a silent
                // phone is detected between 20 and 22 s after its last request.
                _vigia = new System.Threading.Timer(Vigilar, null, 2000, 2000);
                // Used only for the log line: the other addresses of the PC besides the principal
                // one.
                List<string> otras = ips.Where(x => x != principal).ToList();
                Log("OK", "Servidor de colores iniciado en " + principal + ":" + Puerto.ToString()
                    + (otras.Count > 0 ? " (otras IP del PC: " + string.Join(", ", otras) + ")" : "")
                    + (firewallAbierto ? "; firewall abierto solo para la red local" : "; NO se pudo abrir el firewall, el celular quizá no conecte")
                    + notaFirewall);
                // Reset before the relay opens so that AtenderPuente logs the first relayed phone.
                _celularPorPuente = false;
                string notaPuente;
                PorPuente = AbrirSalaPuente(out notaPuente);
                if (PorPuente) {
                    _hiloPuente = new Thread(BuclePuente) { IsBackground = true, Name = "VelmeRa-Colores-Puente" };
                    _hiloPuente.Start();
                    Log("OK", "Enlace por puente.example abierto: el celular solo necesita internet y no verá el aviso de certificado");
                } else {
                    Log("ADVERTENCIA", "No se pudo abrir el enlace por puente.example (" + notaPuente + "): el QR usa la red local y el celular mostrará el aviso de certificado");
                }
                string detalleModo;
                // The color mode is checked at start so the warning appears in the log before the
                // phone connects. With permission it is switched off here, and _apagado records
                // it.
                ModoColor modo = DetectorHdr.ModoPrincipal(out detalleModo);
                if (modo != ModoColor.Sdr && PermisoApagarModoColor) modo = ApagarModoColor(out detalleModo);
                // When nothing was switched off, the SDR line is logged here. When something was,
                // ApagarModoColor has already logged its own OK line.
                if (modo != ModoColor.Sdr) Log("ADVERTENCIA", AvisoModoColor(modo) + " (" + detalleModo + ")");
                else if (!_apagado.Alguno) Log("INFO", "Modo de color del monitor principal: SDR (" + detalleModo + ")");
                return true;
            } catch (Exception ex) {
                _run = false;
                try { _tcp?.Stop(); } catch {}
                BorrarReglaFirewall();
                if (PorPuente) CerrarSalaPuente();
                if (_apagado.Alguno) DetectorHdr.RestaurarModoColor(_apagado);
                Motivo = ex.Message;
                Log("ERROR", "No se pudo iniciar el servidor de colores: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stops the server in an order that keeps other threads from touching torn-down state. The
        /// run flag is cleared first, the timer is disposed so no Vigilar tick fires during
        /// teardown, and the listener is stopped so the blocking accept throws. Any open gamma
        /// session is aborted, the pattern hidden and the firewall rule removed. The flag's
        /// previous value decides whether anything is logged, so a second call is quiet.
        /// </summary>
        public void Detener() {
            bool estaba = _run;
            _run = false;
            try { _vigia?.Dispose(); } catch {}
            _vigia = null;
            try { _tcp?.Stop(); } catch {}
            // Aborting the session puts back the colors that were in place before /api/begin.
            if (GammaRampControl.SesionActiva) GammaRampControl.AbortarSesion();
            OcultarPatron();
            BorrarReglaFirewall();
            // Color modes are restored only when no calibration finished in this run. After a
            // successful finish they stay off, because the measurement was taken in that state.
            if (_apagado.Alguno && !_calibracionExitosa) {
                string restaurado = DetectorHdr.RestaurarModoColor(_apagado);
                if (restaurado != null) Log("INFO", restaurado + " (la calibración no llegó a terminar)");
            }
            // The relay is closed only if the server was running and had opened it.
            if (estaba && PorPuente) CerrarSalaPuente();
            if (estaba) {
                Log("INFO", "Servidor de colores detenido");
                SubirLog("servidor detenido");
            }
        }

        /// <summary>
        /// This resets everything: a neutral gamma ramp, removal of the VelmeRa ICC profiles, and
        /// restore of any colour mode. It can be called with no server running.
        /// </summary>
        internal static string RestablecerTodo() {
            // Everything is done under the gamma lock, so that resetting the ramp and removing the
            // profiles cannot interleave with /api/finish installing a profile and applying its
            // LUT.
            bool neutra;
            int quitados;
            string error;
            lock (GammaRampControl.Bloqueo) {
                // True when Windows accepted the neutral ramp.
                neutra = GammaRampControl.Restablecer();
                // Returns how many profiles were removed, with any error text in error.
                quitados = PerfilColorIcc.Quitar(out error);
            }
            // A non-null result is a message about the color-mode restore. It is appended to the
            // returned text.
            string modo = DetectorHdr.RestaurarModoColor(null);
            string texto = (neutra ? "Colores restablecidos (rampa neutra)" : "Windows no aceptó la rampa neutra")
                + (quitados > 0 ? "; se quitaron " + quitados.ToString() + " perfil(es) de calibración de VelmeRa" : "")
                + (string.IsNullOrEmpty(error) ? "" : "; " + error)
                + (modo == null ? "" : "; " + modo);
            // OK only when three things hold: the neutral ramp was accepted, removal reported no
            // error, and there was either no mode message or one without "NO se pudo". For
            // example, a mode text containing "NO se pudo" makes the log level ADVERTENCIA, but
            // the text is returned either way.
            bool ok = neutra && string.IsNullOrEmpty(error) && (modo == null || !modo.Contains("NO se pudo"));
            try { MainForm.RegistrarEnLog("COLORES", ok ? "OK" : "ADVERTENCIA", texto); } catch {}
            return texto;
        }

        /// <summary>
        /// Collects the IPv4 addresses of interfaces that are up and not loopback, skips link-local
        /// ones, and picks the principal address by preference. The returned list puts the
        /// principal first and holds no duplicates. With no candidates, the result is just the
        /// loopback address.
        /// </summary>
        private static List<string> ObtenerIpsLan(out string principal) {
            List<(string Ip, bool Fisica, bool ConPuerta)> candidatas = new List<(string Ip, bool Fisica, bool ConPuerta)>();
            string ipRuta = null;
            try {
                // Connecting a UDP socket sends no packet, but it makes the OS choose the local
                // address of the route toward that destination. That local address is the one most
                // likely to be on the phone's network.
                using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
                    sock.Connect("8.8.8.8", 53);
                    ipRuta = (sock.LocalEndPoint as IPEndPoint)?.Address.ToString();
                }
            } catch {}
            try {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                    // Interfaces that are down and the loopback adapter cannot be reached by the
                    // phone.
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    IPInterfaceProperties props;
                    // An interface whose properties cannot be read is skipped instead of aborting
                    // the scan.
                    try { props = ni.GetIPProperties(); } catch { continue; }
                    // An interface counts as having a gateway when it has an IPv4 gateway other
                    // than the all-zero address.
                    bool conPuerta = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                    // Physical means an Ethernet or Wi-Fi type whose name and description do not
                    // look virtual; see EsFisica.
                    bool fisica = EsFisica(ni);
                    foreach (UnicastIPAddressInformation u in props.UnicastAddresses) {
                        // IPv6 and loopback addresses are left out. The certificate and the URL
                        // are built from IPv4 strings only.
                        if (u.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(u.Address)) continue;
                        string ip = u.Address.ToString();
                        // Link-local 169.254.x.x addresses are self-assigned when DHCP fails, so
                        // they are not offered to the phone.
                        if (!ip.StartsWith("169.254.")) candidatas.Add((ip, fisica, conPuerta));
                    }
                }
            } catch {}
            // Preference chain, first hit wins: physical and on the default route, then physical
            // with a gateway, then any physical, then the route address even if virtual, then any
            // address, then loopback. For example, a PC with a virtual adapter listed first and
            // Wi-Fi on the default route gets the Wi-Fi address.
            principal = candidatas.Where(t => t.Fisica && t.Ip == ipRuta).Select(t => t.Ip).FirstOrDefault()
                ?? candidatas.Where(t => t.Fisica && t.ConPuerta).Select(t => t.Ip).FirstOrDefault()
                ?? candidatas.Where(t => t.Fisica).Select(t => t.Ip).FirstOrDefault()
                ?? candidatas.Where(t => t.Ip == ipRuta).Select(t => t.Ip).FirstOrDefault()
                ?? candidatas.Select(t => t.Ip).FirstOrDefault()
                ?? "127.0.0.1";
            // The principal goes first, then the remaining candidates in scan order. The Contains
            // check drops an address seen on two interfaces.
            List<string> ips = new List<string> { principal };
            foreach (var c in candidatas) {
                if (!ips.Contains(c.Ip)) ips.Add(c.Ip);
            }
            return ips;
        }

        /// <summary>
        /// Decides whether an adapter is a real Ethernet or Wi-Fi card. The interface type must be
        /// one of the five listed. Then two checks must pass on the lowercased name and
        /// description: no VirtualesTexto entry may appear anywhere in that text, and no
        /// VirtualesPalabra entry may appear as a whole token.
        /// </summary>
        private static bool EsFisica(NetworkInterface ni) {
            switch (ni.NetworkInterfaceType) {
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.FastEthernetFx:
                case NetworkInterfaceType.Wireless80211:
                case NetworkInterfaceType.GigabitEthernet:
                    break;
                default:
                    return false;
            }
            // Description and name are joined and lowercased, so the checks below cover both
            // fields without regard to case.
            string d = (ni.Description + " " + ni.Name).ToLowerInvariant();
            // Substring match: "hyper-v" also rejects a longer description that merely contains
            // it.
            if (VirtualesTexto.Any(v => d.Contains(v))) return false;
            // Whole-token match after splitting on spaces and punctuation. A description with the
            // token "vpn" or "tap" is rejected, but a word such as "tunnel" is not, because it is
            // not the token "tun".
            return !d.Split(new[] { ' ', '-', '_', '(', ')', '#', '.', ',', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(p => VirtualesPalabra.Contains(p));
        }

        /// <summary>
        /// Makes sure the token and a certificate covering the current IPs exist. It runs under
        /// _lockCert because handshakes on pool threads read _cert under the same lock.
        /// </summary>
        private static void PrepararCertificado(List<string> ips) {
            lock (_lockCert) {
                // The token is static and made once per process. Restarting the server keeps the
                // same token and therefore the same URL.
                if (_token == null) _token = GenerarToken();
                // A certificate is reused when every current IP is already in it. A shrinking IP
                // set keeps the old, larger certificate; a new IP forces a new one.
                if (_cert != null && _certIps != null && ips.All(_certIps.Contains)) return;
                // A new key pair is generated each time, so a phone that accepted the old
                // certificate sees a new warning.
                _cert = GenerarCertAutofirmado(ips);
                _certIps = new HashSet<string>(ips);
            }
        }

        /// <summary>
        /// Builds a self-signed RSA 2048 / SHA-256 certificate for the given addresses. Each
        /// address is added both as an IP entry and as a DNS name, since clients may match either.
        /// It is valid from one day in the past (tolerating clock differences) to 390 days ahead.
        /// </summary>
        private static X509Certificate2 GenerarCertAutofirmado(List<string> ips) {
            using (RSA rsa = RSA.Create(2048)) {
                CertificateRequest req = new CertificateRequest("CN=VelmeRa Calibracion", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
                foreach (string ip in ips) {
                    // An unparsable string skips only the IP entry; its DNS entry is still added
                    // on the next line.
                    try { san.AddIpAddress(IPAddress.Parse(ip)); } catch {}
                    san.AddDnsName(ip);
                }
                req.CertificateExtensions.Add(san.Build(false));
                // Marks it as an end-entity certificate, not a certificate authority.
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                // Non-critical extended key usage extension.
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                // The temporary certificate and the RSA key are both disposed when these using
                // blocks end.
                using (X509Certificate2 tmp = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(390))) {
                    // Exporting to PFX bytes and loading them again gives a separate certificate
                    // object that carries its own private key and outlives the disposed temporary
                    // certificate and RSA key.
                    return new X509Certificate2(tmp.Export(X509ContentType.Pfx), (string)null, X509KeyStorageFlags.Exportable);
                }
            }
        }

        /// <summary>
        /// Prepares the firewall for the phone and reports whether the allow rule was added. Any
        /// old rule of the same name is deleted, inbound block rules tied to this executable are
        /// removed, and an allow rule is added. That rule covers inbound TCP on the whole port
        /// range, only from the local subnet, on every profile, and only for this executable.
        /// Success means netsh finished within 15 s with Item1 equal to 0.
        /// </summary>
        private static bool AbrirFirewall(out string nota) {
            nota = "";
            try {
                BorrarReglaFirewall();
                int quitadas = QuitarBloqueosDeVelmeRa();
                // nota starts with "; " because Iniciar appends it straight onto its log line.
                if (quitadas > 0) nota = "; se quitaron " + quitadas.ToString() + " regla(s) del firewall que bloqueaban a VelmeRa (las crea Windows al cancelar su aviso)";
                string args = "advfirewall firewall add rule name=\"" + ReglaFirewall + "\" dir=in action=allow protocol=TCP localport="
                    + PuertoMin.ToString() + "-" + PuertoMax.ToString()
                    + " remoteip=localsubnet profile=any program=\"" + Application.ExecutablePath + "\" enable=yes";
                return MainForm.EjecutarOculto("netsh.exe", args, 15000).Item1 == 0;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Deletes every rule with this name. Errors and a missing rule are ignored, so it can be
        /// called on start, on failure and on stop without checks.
        /// </summary>
        internal static void BorrarReglaFirewall() {
            try {
                MainForm.EjecutarOculto("netsh.exe", "advfirewall firewall delete rule name=\"" + ReglaFirewall + "\"", 15000);
            } catch {}
        }

        /// <summary>
        /// Removes inbound block rules whose application filter names this executable and returns
        /// how many went, 0 on any failure. The path is compared after expanding environment
        /// variables and with case-insensitive -ieq, so a rule stored with a variable in the path
        /// still matches.
        /// </summary>
        private static int QuitarBloqueosDeVelmeRa() {
            try {
                // Inside a single-quoted PowerShell literal a quote is written as two quotes, so a
                // path containing an apostrophe stays one string.
                string exe = Application.ExecutablePath.Replace("'", "''");
                // The script ends by printing QUITADAS= followed by the count. That marker is the
                // only output parsed below.
                string script = "$p='" + exe + "';$n=0;Get-NetFirewallRule -Direction Inbound -Action Block -ErrorAction SilentlyContinue | ForEach-Object {$f=$_ | Get-NetFirewallApplicationFilter -ErrorAction SilentlyContinue;if($f -and $f.Program -and ([Environment]::ExpandEnvironmentVariables($f.Program) -ieq $p)){Remove-NetFirewallRule -Name $_.Name -ErrorAction SilentlyContinue;$n++}};Write-Output \"QUITADAS=$n\"";
                // -EncodedCommand takes base64 of UTF-16LE text, which is what Encoding.Unicode
                // produces. This avoids quoting the script on the command line.
                string cod = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
                // Runs without the user profile and without prompts, with a 30 s limit.
                var res = MainForm.EjecutarOculto("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + cod, 30000);
                // The last occurrence of the marker is used, in case earlier output contains the
                // same text.
                int i = (res.Item2 ?? "").LastIndexOf("QUITADAS=", StringComparison.Ordinal);
                if (i < 0) return 0;
                int n;
                // The marker is 9 characters long, and only the digits right after it are taken.
                // For example, "QUITADAS=2\r\n" gives 2, and a marker with no digits fails
                // TryParse and gives 0.
                return int.TryParse(new string(res.Item2.Substring(i + 9).TakeWhile(char.IsDigit).ToArray()), out n) ? n : 0;
            } catch {
                return 0;
            }
        }

        /// <summary>
        /// Accepts connections until the run flag clears or the listener is stopped. Each
        /// connection goes to the thread pool, so a slow TLS handshake does not hold up the next
        /// phone request.
        /// </summary>
        private void BucleAceptar() {
            while (_run) {
                TcpClient cli;
                // Stop() on the listener makes AcceptTcpClient throw, which ends the loop.
                try { cli = _tcp.AcceptTcpClient(); } catch { break; }
                if (cli != null) ThreadPool.QueueUserWorkItem(_ => ManejarCliente(cli));
            }
        }

        /// <summary>
        /// Serves exactly one request per connection: TLS handshake, read headers, route, write the
        /// response, close. Any exception is swallowed, so a handshake the browser aborts or a read
        /// that times out just ends this connection. Examples are a browser that has not yet
        /// accepted the self-signed certificate, or a timeout after 10 s.
        /// </summary>
        private void ManejarCliente(TcpClient cli) {
            try {
                using (cli) {
                    // The 10 s limits keep a stalled client from holding a pool thread.
                    cli.ReceiveTimeout = 10000;
                    cli.SendTimeout = 10000;
                    // "?" when the remote endpoint cannot be read. It is used only for the
                    // first-connection log line.
                    string ip = (cli.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "?";
                    using (SslStream ssl = new SslStream(cli.GetStream(), false)) {
                        ssl.ReadTimeout = 10000;
                        ssl.WriteTimeout = 10000;
                        X509Certificate2 cert;
                        // The certificate is read under the lock because PrepararCertificado may
                        // replace it on another thread.
                        lock (_lockCert) { cert = _cert; }
                        // No client certificate, TLS 1.2 only, no revocation check.
                        ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                        bool nueva;
                        // HashSet.Add returns false for an IP already seen, and only completed
                        // handshakes get this far. As a result, only the first successful
                        // connection from each address is logged.
                        lock (_ipsVistas) { nueva = _ipsVistas.Add(ip); }
                        if (nueva) Log("INFO", "Celular conectado desde " + ip);
                        string cabeceras = LeerCabeceras(ssl);
                        // Empty means the client closed before sending anything, and no response
                        // is written.
                        if (string.IsNullOrEmpty(cabeceras)) return;
                        // Only the request line is used, for example "GET /api/ping?t=ab12
                        // HTTP/1.1". The method is not checked, and headers and any body are
                        // ignored.
                        string[] partes = cabeceras.Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
                        // A request line without a target gets no response.
                        if (partes.Length < 2) return;
                        string destino = partes[1];
                        string path = destino;
                        string query = "";
                        // "/api/ping?t=ab12" splits into path "/api/ping" and query "t=ab12".
                        // Without '?' the query stays empty.
                        int k = destino.IndexOf('?');
                        if (k >= 0) {
                            path = destino.Substring(0, k);
                            query = destino.Substring(k + 1);
                        }
                        // Only the path is lowercased, so "/API/Ping" routes like "/api/ping"
                        // while the token value in the query keeps its case.
                        path = path.ToLowerInvariant();
                        Respuesta r = new Respuesta();
                        Enrutar(r, path, ParseQuery(query));
                        Escribir(ssl, r);
                    }
                }
            } catch {}
        }

        /// <summary>
        /// Reads one byte at a time, taking each byte as one char, because a raw byte read is all
        /// SslStream gives here without buffering past the headers. It stops right after the blank
        /// line that ends the headers, at end of stream, or past 16384 chars; in the last two cases
        /// the partial text is still returned.
        /// </summary>
        private static string LeerCabeceras(SslStream s) { // lee hasta el fin de cabeceras
            StringBuilder sb = new StringBuilder();
            int b;
            // ReadByte returns -1 when the client closes the stream.
            while ((b = s.ReadByte()) != -1) {
                sb.Append((char)b);
                int l = sb.Length;
                // Checks whether the last four chars are CR LF CR LF, i.e. the blank line after
                // the last header.
                if (l >= 4 && sb[l-1]=='\n' && sb[l-2]=='\r' && sb[l-3]=='\n' && sb[l-4]=='\r') break; // fin de cabeceras
                // Size cap, so a client that never sends the blank line cannot grow the buffer
                // without limit.
                if (l > 16384) break;
            }
            return sb.ToString();
        }
        /// <summary>
        /// Turns "a=1&amp;b=x%20y" into a=1 and b="x y", with keys matched case-insensitively.
        /// Empty pieces are skipped, a piece without '=' gets an empty value, and a repeated key
        /// keeps its last value.
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string s) {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(s)) return d;
            foreach (string part in s.Split('&')) {
                if (part.Length == 0) continue;
                int eq = part.IndexOf('=');
                string k = eq >= 0 ? part.Substring(0, eq) : part;
                string v = eq >= 0 ? part.Substring(eq + 1) : "";
                // Only values turn '+' into a space, and this happens before percent-decoding, so
                // "m=a+b%2B" gives "a b+". If an escape is malformed the exception is swallowed.
                // The key may then already be decoded while the value stays raw.
                try { k = Uri.UnescapeDataString(k); v = Uri.UnescapeDataString(v.Replace('+', ' ')); } catch {}
                d[k] = v;
            }
            return d;
        }
        /// <summary>
        /// Routes one request and fills in the response. Both the direct TLS path and the relay
        /// path use it, so token checks, idle tracking and handlers are the same for both. Every
        /// branch sets the response before returning.
        /// </summary>
        private void Enrutar(Respuesta s, string path, Dictionary<string,string> q) {
            // /app.js y /favicon.ico NO llevan token; el resto sí.
            if (path == "/app.js") { Responder(s, 200, "application/javascript; charset=utf-8", APP_JS); return; }
            // Answered without a token because browsers request it on their own, without the query
            // string.
            if (path == "/favicon.ico") { Responder(s, 404, "text/plain; charset=utf-8", ""); return; }
            // Get returns null when t is missing, and null never equals the token, so a request
            // without t counts as an invalid token.
            if (!string.Equals(_token, Get(q, "t", null), StringComparison.Ordinal)) {
                // API callers get a JSON error that the phone script recognizes as "token";
                // browsers opening a page get the explanatory HTML.
                if (path.StartsWith("/api/")) {
                    Responder(s, 403, "application/json; charset=utf-8", "{\"ok\":false,\"error\":\"token\"}");
                    return;
                }
                Responder(s, 403, "text/html; charset=utf-8", PAGINA_TOKEN);
                return;
            }
            // Every request with a valid token counts as activity, including the 5 s ping and log
            // lines. This is what keeps Vigilar from cancelling while the phone is alive.
            Interlocked.Exchange(ref _ultimaPeticion, _reloj.ElapsedMilliseconds);
            _huboPeticion = true;
            switch (path) {
                case "/":
                case "/index.html":
                    Responder(s, 200, "text/html; charset=utf-8", PAGINA);
                    return;
                case "/api/ping":
                    ResponderJson(s, "{\"ok\":true}");
                    return;
                case "/api/log": {
                    // n=e gives ERROR, n=w gives ADVERTENCIA, anything else or a missing n gives
                    // INFO. The message is cut to 300 chars with control characters replaced.
                    string n = Get(q, "n", "i");
                    string estado = n == "e" ? "ERROR" : n == "w" ? "ADVERTENCIA" : "INFO";
                    Log(estado, "Celular: " + Recortar(Get(q, "m", ""), 300));
                    ResponderJson(s, "{\"ok\":true}");
                    return;
                }
                case "/api/show_pattern": {
                    // A cancel made on the PC is reported once. The first show_pattern after it
                    // gets "cancelado" and clears the flag, which makes the phone's apiOk throw
                    // and end its sweep.
                    if (_canceladoEnPc) {
                        _canceladoEnPc = false;
                        ResponderJson(s, "{\"ok\":false,\"error\":\"cancelado\"}");
                        return;
                    }
                    // A missing or unparsable v gives 128, and the result is clamped to 0..255.
                    // Math.Round rounds halves to even, so 12.6 gives 13, 12.5 gives 12 and 300
                    // gives 255.
                    int v = (int)Math.Round(ParseD(Get(q, "v", null), 128));
                    if (v < 0) v = 0;
                    if (v > 255) v = 255;
                    Color color = Color.FromArgb(v, v, v);
                    // Invoke blocks this request thread until the UI thread has shown the gray, so
                    // the phone gets its reply only once the patch is on screen. A disposed window
                    // is replaced, and the cancel handler is attached once per new window.
                    _owner.Invoke(new Action(() => {
                        if (_pattern == null || _pattern.IsDisposed) {
                            _pattern = new PatternWindow();
                            _pattern.CerradaPorUsuario += AlCerrarPatronEnPc;
                        }
                        _pattern.MostrarPatron(color);
                    }));
                    // The clamped value is echoed back, so the phone can see what was actually
                    // displayed.
                    ResponderJson(s, "{\"ok\":true,\"v\":" + v.ToString() + "}");
                    return;
                }
                case "/api/prueba_rampa": {
                    // The test ramp only makes sense inside a calibration session started by
                    // /api/begin.
                    if (!GammaRampControl.SesionActiva) {
                        ResponderJson(s, "{\"ok\":false,\"error\":\"sin_sesion\"}");
                        return;
                    }
                    // on=1 applies the dimmed test ramp; any other value takes it off.
                    bool on = Get(q, "on", "0") == "1";
                    // A factor above 0 is the white level the test ramp was set to. The log text
                    // treats 0 or less as Windows having rejected the test ramp.
                    double factor = GammaRampControl.PruebaEfecto(on);
                    if (on) {
                        Log(factor > 0 ? "INFO" : "ADVERTENCIA", factor > 0
                            ? "Prueba de efecto: blanco de la rampa al " + ((int)Math.Round(factor * 100)).ToString() + " %"
                            : "Prueba de efecto omitida: Windows rechazó la rampa de prueba");
                    }
                    // Formatted with a dot whatever the PC locale, so the JSON number parses on
                    // the phone.
                    ResponderJson(s, "{\"ok\":true,\"factor\":" + factor.ToString("0.00", CultureInfo.InvariantCulture) + "}");
                    return;
                }
                case "/api/close":
                    OcultarPatron();
                    ResponderJson(s, "{\"ok\":true}");
                    return;
                // The color mode is re-checked at every begin. With permission a switch-off is
                // attempted first. If the mode is still not SDR, the phone gets an error code:
                // "hdr" or "acm", with "_bloqueado" added when permission was given. For example,
                // HDR on with permission given and Windows refusing gives "hdr_bloqueado".
                case "/api/begin": {
                    string detalle;
                    ModoColor modo = DetectorHdr.ModoPrincipal(out detalle);
                    if (modo != ModoColor.Sdr && PermisoApagarModoColor) modo = ApagarModoColor(out detalle);
                    if (modo != ModoColor.Sdr) {
                        Log("ADVERTENCIA", "Calibración bloqueada. " + AvisoModoColor(modo) + " (" + detalle + ")");
                        string error = (modo == ModoColor.Hdr ? "hdr" : "acm") + (PermisoApagarModoColor ? "_bloqueado" : "");
                        ResponderJson(s, "{\"ok\":false,\"error\":\"" + error + "\"}");
                        SubirLog("calibración bloqueada por el modo de color");
                        return;
                    }
                    Log("INFO", "Modo de color del monitor principal: SDR (" + detalle + ")");
                    // Clears a stale cancel left from an earlier session, so the first
                    // show_pattern of this session is not refused.
                    _canceladoEnPc = false;
                    // IniciarSesion is what the log calls the neutral ramp. When it fails, the
                    // session is aborted before the phone gets "gamma".
                    if (!GammaRampControl.IniciarSesion()) {
                        GammaRampControl.AbortarSesion();
                        Log("ERROR", "Windows no aceptó la rampa de color neutra: no se puede calibrar este monitor");
                        ResponderJson(s, "{\"ok\":false,\"error\":\"gamma\"}");
                        SubirLog("rampa neutra rechazada");
                        return;
                    }
                    Log("INFO", "Calibración iniciada desde el celular (rampa neutra para medir el panel)");
                    ResponderJson(s, "{\"ok\":true}");
                    return;
                }
                case "/api/abort": {
                    // Read before aborting, so that the log and the uploaded log happen only when
                    // a session was really running. The phone gets ok either way.
                    bool activa = GammaRampControl.SesionActiva;
                    GammaRampControl.AbortarSesion();
                    OcultarPatron();
                    ResponderJson(s, "{\"ok\":true}");
                    if (activa) {
                        Log("INFO", "Calibración cancelada desde el celular; se restauraron los colores anteriores");
                        SubirLog("calibración cancelada");
                    }
                    return;
                }
                // Hides the pattern and runs the full reset. The reply is ok whatever
                // RestablecerTodo reports; its text goes to the log only.
                case "/api/reset":
                    OcultarPatron();
                    RestablecerTodo();
                    ResponderJson(s, "{\"ok\":true}");
                    return;
                case "/api/build_lut": {
                    // Number of gray levels, 9 by default. ParseList returns null for n below 1 or
                    // above 64 and for lists shorter than n. For example, n=9 with only 8 values
                    // for r passes null as r.
                    int n = (int)Math.Round(ParseD(Get(q, "n", null), 9));
                    bool hoja = Get(q, "hoja", "0") == "1";
                    double[] r = ParseList(Get(q, "r", null), n);
                    double[] g = ParseList(Get(q, "g", null), n);
                    double[] b = ParseList(Get(q, "b", null), n);
                    // Extra per-pass data for the model. Se holds the standard errors of the
                    // grays, W the raw white readings, SeW their errors, TW the white times and TG
                    // the gray times. Canales gives null unless all three channels came, so one
                    // missing channel drops the whole group.
                    GammaRampControl.Extras extras = new GammaRampControl.Extras {
                        Se = Canales(ParseList(Get(q, "sr", null), n), ParseList(Get(q, "sg", null), n), ParseList(Get(q, "sb", null), n)),
                        W = Canales(ParseVar(Get(q, "wr", null)), ParseVar(Get(q, "wg", null)), ParseVar(Get(q, "wb", null))),
                        SeW = Canales(ParseVar(Get(q, "swr", null)), ParseVar(Get(q, "swg", null)), ParseVar(Get(q, "swb", null))),
                        TW = ParseVar(Get(q, "wt", null)),
                        TG = ParseList(Get(q, "gt", null), n)
                    };
                    // The model call, which decides whether another pass is needed (Seguir).
                    GammaRampControl.Resultado res = GammaRampControl.ConstruirDesdeBarrido(n, r, g, b, hoja, extras);
                    // aplicada maps to OK, rechazada to ERROR, and any other state to ADVERTENCIA.
                    string estado = res.Estado == "aplicada" ? "OK" : res.Estado == "rechazada" ? "ERROR" : "ADVERTENCIA";
                    Log(estado, "Barrido " + (res.Pasada > 0 ? res.Pasada.ToString() + " " : "")
                        + (res.Nativo ? "nativo" : "de control")
                        + (hoja ? " con hoja" : " sin hoja")
                        + ": R=" + Lista(r) + " G=" + Lista(g) + " B=" + Lista(b)
                        + (extras.W != null ? "; blancos R=" + Lista(extras.W[0]) + " G=" + Lista(extras.W[1]) + " B=" + Lista(extras.W[2]) + " t=" + Lista(extras.TW) : "")
                        + (extras.Se != null ? "; e.t. R=" + Lista(extras.Se[0]) + " G=" + Lista(extras.Se[1]) + " B=" + Lista(extras.Se[2]) : "")
                        + " → " + res.Estado
                        + (res.Atenuacion > 0 && res.Atenuacion < 0.999 ? " al " + ((int)Math.Round(res.Atenuacion * 100)).ToString() + " %" : "")
                        + (res.Dev >= 0 ? ", desviación " + Inv(res.Dev) : "")
                        + (res.Seguir ? ", otra pasada" : res.Final > 0 ? ", fin con la pasada " + res.Final.ToString() : "")
                        + (string.IsNullOrEmpty(res.Motivo) ? "" : " (" + res.Motivo + ")"));
                    // The model's detail and the final message go on their own INFO lines. The
                    // message is logged only on the last pass, when Seguir is false.
                    if (!string.IsNullOrEmpty(res.Detalle)) Log("INFO", "Modelo, pasada " + res.Pasada.ToString() + ": " + res.Detalle);
                    if (!res.Seguir && !string.IsNullOrEmpty(res.Mensaje)) Log("INFO", "Resultado: " + res.Mensaje);
                    // The JSON is written by hand. Numbers go through Inv (invariant culture, at
                    // most four decimals) and strings through JsonEsc. The phone reads estado,
                    // seguir and mensaje from it to decide its next step.
                    ResponderJson(s, "{\"ok\":true,\"estado\":\"" + res.Estado
                        + "\",\"atenuacion\":" + Inv(res.Atenuacion)
                        + ",\"dev\":" + Inv(res.Dev)
                        + ",\"dossigma\":" + Inv(res.DosSigma)
                        + ",\"nativo\":" + (res.Nativo ? "true" : "false")
                        + ",\"seguir\":" + (res.Seguir ? "true" : "false")
                        + ",\"pasada\":" + res.Pasada.ToString()
                        + ",\"final\":" + res.Final.ToString()
                        + ",\"motivo\":\"" + JsonEsc(res.Motivo)
                        + "\",\"mensaje\":\"" + JsonEsc(res.Mensaje) + "\"}");
                    return;
                }
                case "/api/finish": {
                    bool perfil = false;
                    string detalle = "";
                    string nota = "";
                    bool activa;
                    // Every step that commits the calibration runs under the gamma lock, so a
                    // reset or an abort on another thread cannot slip between installing the
                    // profile and closing the session.
                    lock (GammaRampControl.Bloqueo) {
                        activa = GammaRampControl.SesionActiva;
                        if (activa) {
                            // Returns a note (possibly empty) about which measured correction was
                            // kept.
                            nota = GammaRampControl.FijarMejorMedida();
                            // The profile is written from a copy of the LUT taken inside the lock.
                            double[][] lut = GammaRampControl.CopiaLut();
                            // True when the permanent ICC profile was installed; detalle says what
                            // happened either way.
                            perfil = PerfilColorIcc.Instalar(lut[0], lut[1], lut[2], out detalle);
                            // The LUT is applied right away as well, so the result is visible
                            // without waiting for the profile to take effect.
                            GammaRampControl.AplicarLutActual();
                            GammaRampControl.CerrarSesion();
                        }
                    }
                    // Hidden outside the lock. This runs whether or not a session was active.
                    OcultarPatron();
                    // A finish without a session, for example after the watchdog cancelled it,
                    // gets "sin_sesion" and no log line.
                    if (!activa) {
                        ResponderJson(s, "{\"ok\":false,\"error\":\"sin_sesion\"}");
                        return;
                    }
                    // Detener now keeps any switched-off color mode off.
                    _calibracionExitosa = true;
                    if (nota.Length > 0) Log("ADVERTENCIA", "Al guardar: " + nota);
                    Log(perfil ? "OK" : "ADVERTENCIA", "Calibración terminada y aplicada; " + (perfil ? detalle : "no se guardó el perfil permanente: " + detalle));
                    // The color mode stays off because the calibration was measured with it off.
                    // The log line records that.
                    if (_apagado.Alguno) {
                        Log("INFO", "El modo de color que se apagó para calibrar queda apagado, con el consentimiento del cliente: la calibración se midió así. «Restablecer colores» lo vuelve a encender.");
                    }
                    ResponderJson(s, "{\"ok\":true,\"perfil\":" + (perfil ? "true" : "false") + ",\"detalle\":\"" + JsonEsc(detalle) + "\",\"nota\":\"" + JsonEsc(nota) + "\"}");
                    SubirLog("calibración terminada");
                    return;
                }
            }
            // Any other path with a valid token.
            Responder(s, 404, "text/plain; charset=utf-8", "No encontrado");
        }

        /// <summary>
        /// Runs when the user closes the pattern on the PC. The flag is set first, so the phone
        /// learns of the cancel on its next show_pattern. The abort runs on the pool, which lets
        /// this handler return at once.
        /// </summary>
        private void AlCerrarPatronEnPc() {
            // Closing the pattern outside a session cancels nothing and leaves the flag alone.
            if (!GammaRampControl.SesionActiva) return;
            _canceladoEnPc = true;
            ThreadPool.QueueUserWorkItem(_ => {
                // Checked again on the pool thread because the session may have ended between
                // queueing and running.
                if (!GammaRampControl.SesionActiva) return;
                GammaRampControl.AbortarSesion();
                Log("INFO", "Calibración cancelada en el PC (Esc o clic sobre el patrón); se restauraron los colores anteriores");
            });
        }

        /// <summary>
        /// Timer callback with two duties. It logs one hint when no phone has sent a valid request
        /// within 60 s of start. It also aborts the session and hides the pattern once the phone
        /// has been silent for more than 20 s while either is active. Exceptions are swallowed so
        /// the timer keeps ticking, and the finally block always releases the guard.
        /// </summary>
        private void Vigilar(object estado) {
            // If a previous tick is still running, this one returns at once; the finally below
            // does not run for it.
            if (Interlocked.Exchange(ref _vigilando, 1) == 1) return;
            try {
                if (!_run) return;
                // Idle time in ms. For example, a last request at 100000 and a tick at 121000 give
                // 21000, which is past the 20000 limit.
                long inactivo = _reloj.ElapsedMilliseconds - Interlocked.Read(ref _ultimaPeticion);
                // Both flags must be false and 60 s must have passed since Iniciar. The 60 s hint
                // is logged once per start.
                if (!_huboPeticion && !_avisoSinPeticion && inactivo > 60000L) {
                    _avisoSinPeticion = true;
                    Log("INFO", PorPuente
                        ? "Ningún celular ha entrado todavía. Comprueba que el celular tenga internet (datos o Wi-Fi) y escanea otra vez el código QR."
                        : "Ningún celular ha entrado todavía. Comprueba que esté en la misma red Wi-Fi que el PC (" + IpPrincipal + "), que no sea una red de invitados y, si el navegador avisa del certificado, toca Avanzado > Continuar.");
                }
                // Local copy, because the UI thread may replace _pattern at any moment.
                PatternWindow p = _pattern;
                bool mostrado = p != null && !p.IsDisposed && p.Mostrado;
                bool sesion = GammaRampControl.SesionActiva;
                // Silence with no session and no visible pattern is allowed. After a cancel both
                // are false, so later ticks do not repeat the warning until the phone acts again.
                if (inactivo > InactividadMs && (sesion || mostrado)) {
                    // Aborting restores the colors from before /api/begin.
                    if (sesion) GammaRampControl.AbortarSesion();
                    OcultarPatron();
                    Log("ADVERTENCIA", sesion
                        ? "El celular dejó de responder durante la calibración: se canceló y se restauraron los colores anteriores"
                        : "El celular dejó de responder: se quitó el patrón de la pantalla");
                    SubirLog("el celular dejó de responder");
                }
            } catch {
            } finally {
                // Released in finally, so the next tick runs even after an exception.
                Interlocked.Exchange(ref _vigilando, 0);
            }
        }

        /// <summary>
        /// Hides the pattern window but does not dispose it, so the next show_pattern reuses it. It
        /// does nothing if the window was never created, is disposed or has no handle. Errors are
        /// swallowed because callers run on pool and timer threads during teardown.
        /// </summary>
        private void OcultarPatron() {
            try {
                PatternWindow p = _pattern;
                if (p == null || p.IsDisposed || !p.IsHandleCreated) return;
                // Hide runs on the window's own thread when called from a worker thread.
                if (p.InvokeRequired) p.Invoke(new Action(p.Hide));
                else p.Hide();
            } catch {}
        }

        /// <summary>
        /// Sends one line to the main log under COLORES and to AlMensaje. Each target has its own
        /// try, so a failure in one does not stop the other.
        /// </summary>
        private void Log(string estado, string detalle) {
            try { MainForm.RegistrarEnLog("COLORES", estado, detalle); } catch {}
            try { AlMensaje?.Invoke("[" + estado + "] " + detalle); } catch {}
        }

        /// <summary>
        /// Builds the warning shown for a color mode that blocks calibration. Any mode other than
        /// Hdr gets the automatic color management text. When permission was given, a sentence is
        /// added saying Windows refused the switch-off.
        /// </summary>
        private string AvisoModoColor(ModoColor modo) {
            string intento = PermisoApagarModoColor ? "VelmeRa intentó desactivarlo y Windows no lo permitió. " : "";
            if (modo != ModoColor.Hdr) {
                return "El monitor principal tiene activada la gestión automática del color de Windows (no es HDR): con ella Windows puede ignorar la corrección. " + intento + "Desactiva «Administrar automáticamente el color de las aplicaciones» en Configuración > Sistema > Pantalla > Perfil de color (o en Pantalla avanzada) antes de calibrar.";
            }
            return "El monitor principal tiene HDR activado: Windows ignora la corrección de colores. " + intento + "Desactívalo en Configuración > Sistema > Pantalla > HDR antes de calibrar.";
        }

        /// <summary>
        /// Tries to switch off whatever is on and records it in _apagado. On success it logs and
        /// reports SDR. On refusal it detects the mode again, so the caller sees what is actually
        /// still on.
        /// </summary>
        private ModoColor ApagarModoColor(out string detalle) {
            bool varios;
            // Name of what is switched on, for the log; varios picks the plural verb.
            string que = DetectorHdr.QueHayEncendido(out varios) ?? "el modo de color";
            if (DetectorHdr.ApagarModoColor(_apagado, out detalle)) {
                Log("OK", "Se " + (varios ? "apagaron " : "apagó ") + que + " del monitor principal, con el consentimiento del cliente (" + detalle + ")");
                return ModoColor.Sdr;
            }
            Log("ADVERTENCIA", "Windows no dejó apagar " + que + " del monitor principal (" + detalle + ")");
            string ignorado;
            // The detection detail is discarded here; detalle keeps the text from the failed
            // attempt.
            return DetectorHdr.ModoPrincipal(out ignorado);
        }

        /// <summary>
        /// Asks the main form to upload the log at this point, naming the phase. Failures are
        /// ignored.
        /// </summary>
        private static void SubirLog(string fase) {
            try { MainForm.SubirLogIntermedio("la calibración de colores (" + fase + ")"); } catch {}
        }

        /// <summary>
        /// JSON fragment with the token and the relay secret, written without escaping. Every relay
        /// call starts its body with it.
        /// </summary>
        private static string CamposSala() {
            return "\"t\":\"" + _token + "\",\"s\":\"" + _secretoPuente + "\"";
        }

        /// <summary>
        /// Sends one synchronous JSON POST to the relay and returns the HTTP status, with the
        /// response body in cuerpo. An error status is returned with its body, read from the
        /// WebException's response. A network failure or timeout returns 0, with the exception
        /// message in cuerpo.
        /// </summary>
        private static int PostPuente(string ruta, string json, int timeoutMs, out string cuerpo) {
            cuerpo = "";
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(HostPuente + ruta);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.UserAgent = "VelmeRa-Colores";
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                // No Expect: 100-continue exchange, so each small POST is sent in one go.
                req.ServicePoint.Expect100Continue = false;
                req.ServicePoint.UseNagleAlgorithm = false;
                // The per-host limit is raised to at least 8. Otherwise the long poll and the
                // reply POSTs sent in parallel from pool threads would queue behind each other.
                if (req.ServicePoint.ConnectionLimit < 8) req.ServicePoint.ConnectionLimit = 8;
                byte[] datos = Encoding.UTF8.GetBytes(json);
                req.ContentLength = datos.Length;
                using (Stream st = req.GetRequestStream()) {
                    st.Write(datos, 0, datos.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                    cuerpo = sr.ReadToEnd();
                    return (int)resp.StatusCode;
                }
            } catch (WebException ex) when (ex.Response is HttpWebResponse) {
                HttpWebResponse resp = (HttpWebResponse)ex.Response;
                int codigo = (int)resp.StatusCode;
                try {
                    using (resp)
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                        cuerpo = sr.ReadToEnd();
                    }
                } catch {}
                return codigo;
            } catch (Exception ex) {
                cuerpo = ex.Message;
                return 0;
            }
        }

        private static bool AbrirSalaPuente(out string nota) {
            nota = "enlace desactivado en esta versión";
            return false;
        }

        /// <summary>
        /// Tells the relay to close, with a 3 s request timeout. It waits at most 1.5 s, so Detener
        /// and the failure path are not held up; the task may finish after the wait. Errors are
        /// ignored.
        /// </summary>
        private static void CerrarSalaPuente() {
            try {
                Task.Run(() => {
                    string ignorado;
                    return PostPuente("/api/calib/cerrar", "{" + CamposSala() + "}", 3000, out ignorado);
                }).Wait(1500);
            } catch {}
        }

        /// <summary>
        /// Long-poll loop for relayed requests. Each POST waits up to 25 s for requests; a 200
        /// dispatches every request in the body to the pool. Any other code counts as a failure,
        /// except a 410 after which the link reopens. Failures back off and trigger one warning at
        /// the third in a row.
        /// </summary>
        private void BuclePuente() {
            int fallos = 0;
            bool avisado = false;
            while (_run) {
                string cuerpo;
                int codigo = PostPuente("/api/calib/esperar", "{" + CamposSala() + "}", 25000, out cuerpo);
                // Checked right after the blocking call, so a stop during the 25 s wait dispatches
                // nothing more.
                if (!_run) break;
                // A 200 resets the failure count and logs recovery if a warning was shown.
                if (codigo == 200) {
                    if (avisado) Log("INFO", "El enlace por puente.example volvió a funcionar");
                    fallos = 0;
                    avisado = false;
                    // Each relayed request runs on its own pool thread, so a slow show_pattern
                    // does not block the others.
                    foreach (PeticionPuente p in LeerPeticiones(cuerpo)) {
                        ThreadPool.QueueUserWorkItem(AtenderPuente, p);
                    }
                } else {
                    string nota;
                    // After a 410, a successful reopen retries at once without counting a failure
                    // or sleeping.
                    if (codigo != 410 || !AbrirSalaPuente(out nota)) {
                        fallos++;
                        // Warns only once per outage, on the third failure in a row. A code of 0
                        // shows the exception text, and any other code shows the number.
                        if (fallos == 3 && !avisado) {
                            avisado = true;
                            Log("ADVERTENCIA", "El enlace por puente.example no responde (" + (codigo == 0 ? Recortar(cuerpo, 120) : "código " + codigo.ToString()) + "); se sigue intentando. Comprueba la conexión a internet del PC.");
                        }
                        // Back-off of 1, 2, 3, 4 and then 5 s per failure, capped at 5 s.
                        Thread.Sleep(Math.Min(fallos, 5) * 1000);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the relayed requests from the "peticiones" array and returns them as a list. An id
        /// may be any JSON value and is taken as its text. ruta and query must be strings; a
        /// non-string makes GetString throw, which ends parsing and keeps only the entries read so
        /// far. Invalid JSON or a missing array gives an empty list.
        /// </summary>
        private static List<PeticionPuente> LeerPeticiones(string json) {
            List<PeticionPuente> lista = new List<PeticionPuente>();
            try {
                using (JsonDocument doc = JsonDocument.Parse(json)) {
                    JsonElement peticiones;
                    // A body without a "peticiones" array means nothing is waiting.
                    if (!doc.RootElement.TryGetProperty("peticiones", out peticiones) || peticiones.ValueKind != JsonValueKind.Array) return lista;
                    foreach (JsonElement e in peticiones.EnumerateArray()) {
                        JsonElement id, ruta, query;
                        PeticionPuente p = new PeticionPuente {
                            Id = e.TryGetProperty("id", out id) ? id.ToString() : null,
                            Ruta = e.TryGetProperty("ruta", out ruta) ? ruta.GetString() : null,
                            Query = e.TryGetProperty("query", out query) ? query.GetString() : ""
                        };
                        // Entries without an id or a route are dropped. Without them there is
                        // nothing to route or nothing to reply to.
                        if (!string.IsNullOrEmpty(p.Id) && !string.IsNullOrEmpty(p.Ruta)) lista.Add(p);
                    }
                }
            } catch {}
            return lista;
        }

        /// <summary>
        /// Handles one relayed request through the same Enrutar as the direct path, so the token
        /// check and idle tracking apply the same way. A routing exception becomes a 500 with error
        /// "pc". The response is posted back with the request's id so the relay can match it to the
        /// waiting phone.
        /// </summary>
        private void AtenderPuente(object estado) {
            PeticionPuente p = (PeticionPuente)estado;
            Respuesta r = new Respuesta();
            try {
                if (!_celularPorPuente) {
                    _celularPorPuente = true;
                    Log("INFO", "Celular conectado por puente.example");
                }
                // The relayed route is lowercased like a direct path; its query still has to carry
                // t.
                Enrutar(r, p.Ruta.ToLowerInvariant(), ParseQuery(p.Query));
            } catch {
                r.Status = 500;
                r.Tipo = "application/json; charset=utf-8";
                r.Cuerpo = "{\"ok\":false,\"error\":\"pc\"}";
            }
            // Status, content type and the whole body, even the HTML page, go as fields of one
            // JSON object. The string fields are escaped by JsonEsc.
            string json = "{" + CamposSala() + ",\"id\":\"" + JsonEsc(p.Id) + "\",\"status\":" + r.Status.ToString() + ",\"tipo\":\"" + JsonEsc(r.Tipo) + "\",\"cuerpo\":\"" + JsonEsc(r.Cuerpo) + "\"}";
            string ignorado;
            // The result of the reply POST is not checked.
            PostPuente("/api/calib/responder", json, 10000, out ignorado);
        }

        /// <summary>
        /// Returns the default when the dictionary is null or the key is absent. A key that is
        /// present with an empty value returns "", not the default.
        /// </summary>
        private static string Get(Dictionary<string, string> q, string k, string def) {
            string v;
            if (q == null || !q.TryGetValue(k, out v)) return def;
            return v;
        }

        /// <summary>
        /// Number for JSON and logs: invariant culture, at most four decimals, no trailing zeros.
        /// For example, 0.123456 gives "0.1235" and 2.0 gives "2".
        /// </summary>
        private static string Inv(double d) {
            return d.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invariant parsing, so "0.5" means one half even when the PC's culture uses a decimal
        /// comma. Null, empty or unparsable text gives def.
        /// </summary>
        private static double ParseD(string s, double def) {
            double v;
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return def;
            return v;
        }

        /// <summary>
        /// Takes the first n comma-separated numbers. Extra entries are ignored, and an entry that
        /// does not parse becomes NaN. For example, n=3 with "1,2,x,4" gives [1, 2, NaN].
        /// </summary>
        private static double[] ParseList(string s, int n) {
            // Null also for n outside 1..64, which bounds the arrays built from a request.
            if (string.IsNullOrEmpty(s) || n < 1 || n > 64) return null;
            string[] partes = s.Split(',');
            // Null when there are fewer than n entries, so the model never gets a short array.
            if (partes.Length < n) return null;
            double[] v = new double[n];
            for (int i = 0; i < n; i++) v[i] = ParseD(partes[i], double.NaN);
            return v;
        }

        /// <summary>
        /// Like ParseList, but the length comes from the input, up to 64 entries. For example,
        /// "1,,2" gives [1, NaN, 2] and an empty string gives null.
        /// </summary>
        private static double[] ParseVar(string s) {
            if (string.IsNullOrEmpty(s)) return null;
            string[] partes = s.Split(',');
            if (partes.Length > 64) return null;
            double[] v = new double[partes.Length];
            for (int i = 0; i < partes.Length; i++) v[i] = ParseD(partes[i], double.NaN);
            return v;
        }

        /// <summary>
        /// Groups three channel arrays into one. All three must be present, otherwise the result is
        /// null.
        /// </summary>
        private static double[][] Canales(double[] r, double[] g, double[] b) {
            if (r != null && g != null && b != null) return new[] { r, g, b };
            return null;
        }

        /// <summary>
        /// Formats an array for log lines. For example, [0.5, 1, 0.25] prints as "[0.5 1 0.25]",
        /// and null prints as "-".
        /// </summary>
        private static string Lista(double[] a) {
            if (a == null) return "-";
            return "[" + string.Join(" ", a.Select(x => x.ToString("0.####", CultureInfo.InvariantCulture))) + "]";
        }

        /// <summary>
        /// Makes phone text safe for one log line. Control characters become spaces, at most max
        /// characters are kept, and the ends are trimmed, so the result can be shorter than max.
        /// Null or empty input gives "".
        /// </summary>
        private static string Recortar(string s, int max) {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(Math.Min(s.Length, max));
            foreach (char c in s) {
                if (sb.Length >= max) break;
                sb.Append(char.IsControl(c) ? ' ' : c);
            }
            return sb.ToString().Trim();
        }

        private static string JsonEsc(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length + 8);
            foreach (char c in s) {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reason phrase for the HTTP status line, covering the statuses the router produces.
        /// </summary>
        private static string Reason(int status) {
            switch (status) {
                case 200: return "OK";
                case 400: return "Bad Request";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 500: return "Internal Server Error";
                default: return "OK";
            }
        }

        /// <summary>
        /// Fills the response holder; a null body is stored as an empty string.
        /// </summary>
        private static void Responder(Respuesta s, int status, string contentType, string body) {
            s.Status = status;
            s.Tipo = contentType;
            s.Cuerpo = body ?? "";
        }

        /// <summary>
        /// Every JSON answer, errors included, goes out with status 200, so the phone script reads
        /// ok and error from the body.
        /// </summary>
        private static void ResponderJson(Respuesta s, string json) {
            Responder(s, 200, "application/json; charset=utf-8", json);
        }

        /// <summary>
        /// Writes a complete HTTP/1.1 response to the TLS stream. The headers are ASCII and the
        /// body is UTF-8, and Content-Length counts body bytes, not chars; for example, "é" counts
        /// as 2.
        /// </summary>
        private static void Escribir(SslStream s, Respuesta r) {
            byte[] cuerpo = Encoding.UTF8.GetBytes(r.Cuerpo ?? "");
            // Connection: close matches the one-request-per-connection handling. no-store makes
            // the browser fetch every API call and page again.
            string cab = "HTTP/1.1 " + r.Status.ToString() + " " + Reason(r.Status) + "\r\nContent-Type: " + r.Tipo
                + "\r\nContent-Length: " + cuerpo.Length.ToString() + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
            byte[] bytesCab = Encoding.ASCII.GetBytes(cab);
            s.Write(bytesCab, 0, bytesCab.Length);
            // An empty body sends only the headers.
            if (cuerpo.Length != 0) s.Write(cuerpo, 0, cuerpo.Length);
            s.Flush();
        }

        /// <summary>
        /// Guards _token, _cert and _certIps, which are static and shared by every instance and
        /// every handshake thread.
        /// </summary>
        private static readonly object _lockCert = new object();
        /// <summary>
        /// Monotonic clock started when the class loads. Idle times measured on it do not jump when
        /// the system clock changes.
        /// </summary>
        private static readonly Stopwatch _reloj = Stopwatch.StartNew();
        /// <summary>
        /// Tokens that mark an adapter as virtual only when they appear as a whole word (see
        /// EsFisica).
        /// </summary>
        private static readonly string[] VirtualesPalabra = { "tap", "tun", "wsl", "vpn" };
        /// <summary>
        /// Substrings that mark an adapter as virtual wherever they appear in its lowercased name
        /// or description.
        /// </summary>
        private static readonly string[] VirtualesTexto = { "virtual", "vmware", "virtualbox", "hyper-v", "vethernet", "pseudo", "loopback", "wan miniport", "teredo", "isatap", "bluetooth", "npcap", "wintun", "wireguard", "openvpn", "nordlynx", "zerotier", "tailscale", "hamachi", "radmin", "anyconnect", "globalprotect", "pangp", "fortinet", "sonicwall", "juniper", "docker", "proton", "expressvpn", "surfshark", "mullvad", "windscribe" };

        /// <summary>
        /// Mutable response holder filled by Enrutar. Escribir sends it for direct connections, and
        /// AtenderPuente wraps it in JSON for the relay.
        /// </summary>
        private sealed class Respuesta {
            public int Status = 500;
            public string Tipo = "text/plain; charset=utf-8";
            public string Cuerpo = "";
        }

        /// <summary>
        /// One relayed request. Id is echoed back so the relay can pair the reply with its request.
        /// </summary>
        private sealed class PeticionPuente {
            public string Id;
            public string Ruta;
            public string Query;
        }

        /// <summary>
        /// Sent with status 403 to any non-API path whose t parameter is missing or wrong. API
        /// paths get the JSON "token" error instead.
        /// </summary>
        private const string PAGINA_TOKEN =
            "<!doctype html>\n" +
            "<html lang='es'><head>\n" +
            "<meta charset='utf-8'>\n" +
            "<meta name='viewport' content='width=device-width, initial-scale=1'>\n" +
            "<title>VelmeRa - Enlace no válido</title>\n" +
            "<style>\n" +
            "  body{margin:0;font-family:Segoe UI,system-ui,sans-serif;background:#0b1020;color:#e8ecf5;display:flex;min-height:100vh;align-items:center;justify-content:center;padding:16px;box-sizing:border-box}\n" +
            "  .card{background:#151b2e;border:1px solid #23304e;border-radius:12px;padding:20px;max-width:440px;text-align:center;line-height:1.45}\n" +
            "  b{color:#00e0d0}\n" +
            "</style></head>\n" +
            "<body><div class='card'>\n" +
            "<p><b>VelmeRa</b></p>\n" +
            "<p>Este enlace ya no es válido (VelmeRa se reinició o el enlace está incompleto).</p>\n" +
            "<p>En el PC, abre la pestaña <b>Colores</b> de VelmeRa y vuelve a escanear el código QR.</p>\n" +
            "</div></body></html>";

        /// <summary>
        /// Script that runs on the phone. It is served on its own at /app.js and inlined into
        /// PAGINA. It appends the token from its own URL to every API call and pings every 5 s
        /// while visible, which keeps Vigilar from cancelling. After locking exposure and white
        /// balance it runs up to 5 passes of white plus 9 grays, sending each pass to build_lut
        /// until seguir is false, then calls finish. After begin, any error or cancel makes it call
        /// abort.
        /// </summary>
        private const string APP_JS =
            "\n" +
            "const V=document.getElementById('v'), C=document.getElementById('c'), CX=C.getContext('2d',{willReadFrequently:true});\n" +
            "const S=document.getElementById('status'), G=document.getElementById('guidance');\n" +
            "const B_cam=document.getElementById('cam'), B_hoja=document.getElementById('hoja'), B_start=document.getElementById('start'), B_close=document.getElementById('closep'), B_reset=document.getElementById('reset');\n" +
            "function setStatus(t,color){S.textContent=t;S.style.color=color||'var(--cy)';}\n" +
            "function guia(t,color){G.textContent=t;G.style.color=color||'var(--mut)';}\n" +
            "function sleep(ms){return new Promise(r=>setTimeout(r,ms));}\n" +
            "\n" +
            "// ---------- API ----------\n" +
            "// Token de sesión tomado de la URL de la página (/?t=...); se adjunta a cada llamada de la API,\n" +
            "// que el servidor exige para no aceptar peticiones de otros dispositivos de la red.\n" +
            "// Las rutas se piden relativas a la página: en la red local quedan en /api/..., y por el puente\n" +
            "// (página en puente.example/calib/) en /calib/api/...\n" +
            "const TK=new URLSearchParams(location.search).get('t')||'';\n" +
            "let tokenMalo=false;\n" +
            "\n" +
            "async function api(p,reintentos,ms){\n" +
            "  if(reintentos===undefined) reintentos=1;\n" +
            "  ms=ms||8000;\n" +
            "  const u=(p.charAt(0)==='/'?p.substring(1):p)+(p.indexOf('?')<0?'?':'&')+'t='+encodeURIComponent(TK);\n" +
            "  for(let i=0;;i++){\n" +
            "    const ac=(typeof AbortController!=='undefined')?new AbortController():null;\n" +
            "    const to=setTimeout(()=>{ if(ac) ac.abort(); },ms);\n" +
            "    try{\n" +
            "      const r=await fetch(u,{cache:'no-store',signal:ac?ac.signal:undefined});\n" +
            "      clearTimeout(to);\n" +
            "      let j;\n" +
            "      try{ j=await r.json(); }catch(e){ j={ok:false,error:'http'+r.status}; }\n" +
            "      if(j && j.error==='token'){\n" +
            "        tokenMalo=true;\n" +
            "        setStatus(textoErrorApi('token'),'var(--err)');\n" +
            "        guia('');\n" +
            "      }\n" +
            "      return j||{ok:false,error:'http'+r.status};\n" +
            "    }catch(e){\n" +
            "      clearTimeout(to);\n" +
            "      if(i>=reintentos) return {ok:false,error:'red'};\n" +
            "      await sleep(600);\n" +
            "    }\n" +
            "  }\n" +
            "}\n" +
            "async function apiOk(p,reintentos,ms){\n" +
            "  const r=await api(p,reintentos,ms);\n" +
            "  if(!r||!r.ok){\n" +
            "    const code=(r&&r.error)||'desconocido';\n" +
            "    const e=new Error(textoErrorApi(code)); e.api=code; throw e;\n" +
            "  }\n" +
            "  return r;\n" +
            "}\n" +
            "function textoErrorApi(code){\n" +
            "  switch(code){\n" +
            "    case 'hdr': return 'El monitor tiene HDR activado y Windows ignora la corrección. En el PC, detén el servidor de colores, inícialo otra vez y acepta el aviso para que VelmeRa lo apague, o desactiva HDR en Configuración > Sistema > Pantalla.';\n" +
            "    case 'acm': return 'El monitor no tiene HDR, pero sí la gestión automática del color de Windows, y con ella Windows puede ignorar la corrección. En el PC, detén el servidor de colores, inícialo otra vez y acepta el aviso para que VelmeRa la apague, o desactiva «Administrar automáticamente el color de las aplicaciones» en Configuración > Sistema > Pantalla > Perfil de color.';\n" +
            "    case 'hdr_bloqueado': return 'VelmeRa intentó apagar el HDR del monitor y Windows no lo permitió. En el PC, desactívalo a mano en Configuración > Sistema > Pantalla > HDR y vuelve a intentarlo.';\n" +
            "    case 'acm_bloqueado': return 'VelmeRa intentó apagar la gestión automática del color y Windows no lo permitió. En el PC, desactiva a mano «Administrar automáticamente el color de las aplicaciones» en Configuración > Sistema > Pantalla > Perfil de color (o en Pantalla avanzada) y vuelve a intentarlo.';\n" +
            "    case 'sin_efecto': return 'Windows aceptó la corrección, pero la pantalla no cambió: algo entre Windows y el monitor la está ignorando. Puede ser la gestión automática del color o el HDR, los ajustes de color del panel de la tarjeta gráfica, un adaptador USB o DisplayLink, o el escritorio remoto. Se restauraron los colores anteriores.';\n" +
            "    case 'token': return 'Este enlace ya no es válido (VelmeRa se reinició). Vuelve a escanear el QR de la pestaña Colores del PC.';\n" +
            "    case 'red': return 'Sin conexión con el PC. Comprueba que el celular tenga internet (o siga en la misma Wi-Fi, si entraste por la red local) y que el servidor de colores siga iniciado en VelmeRa.';\n" +
            "    case 'cancelado': return 'Calibración cancelada en el PC (Esc o clic sobre el patrón). Se restauraron los colores anteriores.';\n" +
            "    case 'sin_sesion': return 'La calibración ya no estaba activa en el PC (se canceló por inactividad o se detuvo el servidor). Vuelve a pulsar Iniciar calibración.';\n" +
            "    case 'gamma': return 'Windows no permite cambiar los colores de este monitor (controlador de la tarjeta gráfica o conexión sin soporte de rampa gamma).';\n" +
            "    default: return 'El PC respondió con un error ('+code+').';\n" +
            "  }\n" +
            "}\n" +
            "// Deja constancia en el log de VelmeRa (sección COLORES). n: i=info, w=advertencia, e=error.\n" +
            "function logPc(m,n){ api('/api/log?n='+(n||'i')+'&m='+encodeURIComponent(String(m).slice(0,280)),0,5000); }\n" +
            "\n" +
            "// Latido: mientras la página está abierta el PC sabe que el celular sigue ahí. Si deja de llegar\n" +
            "// (pestaña cerrada, pantalla bloqueada, Wi-Fi caída) el PC cancela la calibración y quita el patrón.\n" +
            "setInterval(()=>{ if(!tokenMalo && document.visibilityState==='visible') api('/api/ping',0,4000); },5000);\n" +
            "\n" +
            "// La pantalla del celular no debe apagarse durante el barrido.\n" +
            "let wakeLock=null;\n" +
            "async function pedirWakeLock(){\n" +
            "  try{ if('wakeLock' in navigator && document.visibilityState==='visible') wakeLock=await navigator.wakeLock.request('screen'); }catch(e){}\n" +
            "}\n" +
            "document.addEventListener('visibilitychange',()=>{ if(document.visibilityState==='visible' && live) pedirWakeLock(); });\n" +
            "\n" +
            "// ---------- Estado ----------\n" +
            "let track=null, live=false, calibrando=false, enBarrido=false, cancelarPedido=false, hist=[];\n" +
            "let camGain={r:1,g:1,b:1}, hojaOk=false; // camGain = corrección del sesgo del sensor (hoja blanca)\n" +
            "let capFocus=null; // rango de focusDistance (m) si el navegador lo expone (Chrome Android)\n" +
            "\n" +
            "function caps(){ try{ return (track&&track.getCapabilities)?track.getCapabilities():{}; }catch(e){ return {}; } }\n" +
            "function ajustes(){ try{ return (track&&track.getSettings)?track.getSettings():{}; }catch(e){ return {}; } }\n" +
            "function tiene(lista,v){ return !!(lista && lista.indexOf && lista.indexOf(v)>=0); }\n" +
            "async function aplicar(c){ try{ await track.applyConstraints({advanced:[c]}); return true; }catch(e){ return false; } }\n" +
            "\n" +
            "// Distancia cámara-pantalla en cm según el autoenfoque (focusDistance, en metros); null si no se soporta.\n" +
            "function distanciaCm(){\n" +
            "  if(!capFocus || !track) return null;\n" +
            "  const d=ajustes().focusDistance;\n" +
            "  return (typeof d==='number' && d>0.02) ? Math.round(d*100) : null;\n" +
            "}\n" +
            "\n" +
            "// ---------- Pulso (sensores de movimiento) ----------\n" +
            "// La calibración se hace con el celular en la mano, sin trípode. El giroscopio (rotationRate) marca\n" +
            "// los cuadros tomados durante un tirón y la gravedad (acelerómetro con filtro paso bajo) dice cuánto\n" +
            "// se inclinó el celular respecto a la postura del inicio. Sin sensores (navegador sin soporte o\n" +
            "// celular sin giroscopio) se sigue solo con la imagen. Umbrales iniciales sin confirmar en campo; las\n" +
            "// unidades de rotationRate (°/s según la especificación) se registran en el log para comprobarlas.\n" +
            "const GIRO_MAX=20, INCL_MAX=5;\n" +
            "const mov={t0:0, conGiro:false, conGrav:false, pico:0, picoVivo:0, grav:null, ref:null};\n" +
            "function alMovimiento(e){\n" +
            "  const rr=e.rotationRate, ag=e.accelerationIncludingGravity;\n" +
            "  if(rr && (typeof rr.alpha==='number' || typeof rr.beta==='number' || typeof rr.gamma==='number')){\n" +
            "    const a=rr.alpha||0, b=rr.beta||0, g=rr.gamma||0, v=Math.sqrt(a*a+b*b+g*g);\n" +
            "    if(v>mov.pico) mov.pico=v;\n" +
            "    if(v>mov.picoVivo) mov.picoVivo=v;\n" +
            "    mov.conGiro=true;\n" +
            "  }\n" +
            "  if(ag && typeof ag.x==='number' && typeof ag.y==='number' && typeof ag.z==='number'){\n" +
            "    const k=0.15; // paso bajo: deja la gravedad y quita la vibración de la mano\n" +
            "    if(!mov.grav) mov.grav={x:ag.x,y:ag.y,z:ag.z};\n" +
            "    else{ mov.grav.x+=k*(ag.x-mov.grav.x); mov.grav.y+=k*(ag.y-mov.grav.y); mov.grav.z+=k*(ag.z-mov.grav.z); }\n" +
            "    mov.conGrav=true;\n" +
            "  }\n" +
            "}\n" +
            "// Se llama desde el clic de Encender cámara: en iPhone el permiso solo se puede pedir en un gesto.\n" +
            "function iniciarSensores(){\n" +
            "  if(mov.t0) return;\n" +
            "  mov.t0=performance.now();\n" +
            "  try{\n" +
            "    if(typeof DeviceMotionEvent==='undefined') return;\n" +
            "    const escuchar=()=>window.addEventListener('devicemotion',alMovimiento);\n" +
            "    if(typeof DeviceMotionEvent.requestPermission==='function')\n" +
            "      DeviceMotionEvent.requestPermission().then(p=>{ if(p==='granted') escuchar(); }).catch(()=>{});\n" +
            "    else escuchar();\n" +
            "  }catch(e){}\n" +
            "}\n" +
            "function textoSensores(){\n" +
            "  return mov.conGiro&&mov.conGrav?'giroscopio y acelerómetro':mov.conGiro?'solo giroscopio':mov.conGrav?'solo acelerómetro':'sin sensores de movimiento';\n" +
            "}\n" +
            "// Inclinación (grados) entre la gravedad actual y la de la postura de referencia; 0 sin referencia.\n" +
            "function inclinacion(){\n" +
            "  const a=mov.grav, b=mov.ref;\n" +
            "  if(!a || !b) return 0;\n" +
            "  const na=Math.sqrt(a.x*a.x+a.y*a.y+a.z*a.z), nb=Math.sqrt(b.x*b.x+b.y*b.y+b.z*b.z);\n" +
            "  if(na<1 || nb<1) return 0;\n" +
            "  const c=(a.x*b.x+a.y*b.y+a.z*b.z)/(na*nb);\n" +
            "  return Math.acos(Math.max(-1,Math.min(1,c)))*180/Math.PI;\n" +
            "}\n" +
            "function movFijarReferencia(){ mov.ref=mov.grav?{x:mov.grav.x,y:mov.grav.y,z:mov.grav.z}:null; }\n" +
            "// Pico de giro desde la lectura anterior e inclinación actual, para la medición cuadro a cuadro.\n" +
            "function movLeer(){ const g=mov.pico; mov.pico=0; return {giro:g, incl:inclinacion()}; }\n" +
            "\n" +
            "// Indicador de pulso bajo los chips: pico de giro del último segundo y, durante la calibración, la\n" +
            "// inclinación respecto a la postura del inicio.\n" +
            "const histPulso=[]; let pulsoMovido=false;\n" +
            "function pintarPulso(){\n" +
            "  const P=document.getElementById('pulso');\n" +
            "  if(!mov.conGiro && !mov.conGrav){\n" +
            "    pulsoMovido=false;\n" +
            "    P.textContent=(mov.t0 && performance.now()-mov.t0>1500)?'Pulso: el celular no da sensores de movimiento; se controla solo con la imagen.':'';\n" +
            "    P.style.color='var(--mut)';\n" +
            "    return;\n" +
            "  }\n" +
            "  histPulso.push(mov.picoVivo); mov.picoVivo=0; if(histPulso.length>8) histPulso.shift();\n" +
            "  const inc=mov.ref?inclinacion():0;\n" +
            "  pulsoMovido=Math.max.apply(null,histPulso)>GIRO_MAX;\n" +
            "  if(pulsoMovido){ P.textContent='Pulso: te estás moviendo'; P.style.color='var(--warn)'; }\n" +
            "  else if(inc>INCL_MAX){ P.textContent='Pulso: inclinado '+Math.round(inc)+'° respecto al inicio'; P.style.color='var(--warn)'; }\n" +
            "  else{ P.textContent='Pulso: estable'+(mov.ref?' (inclinación '+inc.toFixed(1)+'°)':''); P.style.color='var(--ok)'; }\n" +
            "}\n" +
            "\n" +
            "// ---------- Cámara ----------\n" +
            "async function encenderCamara(){\n" +
            "  if(!window.isSecureContext || !navigator.mediaDevices || !navigator.mediaDevices.getUserMedia){\n" +
            "    setStatus('Este navegador no permite usar la cámara en esta página. Ábrela en Chrome (Android) o Safari (iPhone) y acepta el aviso del certificado.','var(--err)');\n" +
            "    return;\n" +
            "  }\n" +
            "  iniciarSensores();\n" +
            "  B_cam.disabled=true;\n" +
            "  try{\n" +
            "    const stream=await navigator.mediaDevices.getUserMedia({audio:false,video:{facingMode:{ideal:'environment'},width:{ideal:1280},height:{ideal:720}}});\n" +
            "    track=stream.getVideoTracks()[0];\n" +
            "    const k=caps();\n" +
            "    // Enfoque continuo durante la vista previa (para poder enfocar acercando/alejando).\n" +
            "    if(tiene(k.focusMode,'continuous')) await aplicar({focusMode:'continuous'});\n" +
            "    if(k.focusDistance) capFocus=k.focusDistance;\n" +
            "    V.srcObject=stream; await V.play();\n" +
            "    const r=await api('/api/show_pattern?v=170'); // gris uniforme a pantalla completa\n" +
            "    if(!r.ok && !tokenMalo) setStatus(textoErrorApi(r.error),'var(--warn)');\n" +
            "    pedirWakeLock();\n" +
            "    const expManual=tiene(k.exposureMode,'manual'), wbManual=tiene(k.whiteBalanceMode,'manual');\n" +
            "    logPc('Cámara encendida: exposición manual '+(expManual?(k.exposureTime?'sí':'sí (sin tiempo)'):'NO')+\n" +
            "          ', balance de blancos manual '+(wbManual?'sí':'no')+', distancia de enfoque '+(capFocus?'sí':'no')+\n" +
            "          ', '+textoSensores()+' | '+navigator.userAgent.slice(0,100), expManual?'i':'w');\n" +
            "    live=true; bucleVivo();\n" +
            "    B_close.disabled=false; B_hoja.disabled=false;\n" +
            "    if(!expManual){\n" +
            "      setStatus('Este navegador no deja fijar la exposición de la cámara (pasa en iPhone/Safari). Sin eso la medición no es fiable: usa un celular Android con Chrome.','var(--err)');\n" +
            "      B_start.disabled=true;\n" +
            "    }else{\n" +
            "      if(!tokenMalo && r.ok) setStatus('Cámara activa. Apunta al centro del monitor.');\n" +
            "      B_start.disabled=false;\n" +
            "    }\n" +
            "  }catch(e){\n" +
            "    B_cam.disabled=false;\n" +
            "    setStatus('No se pudo abrir la cámara: '+(e&&e.message?e.message:e)+'. Acepta el aviso del certificado y da permiso de cámara.','var(--err)');\n" +
            "    logPc('No se pudo abrir la cámara: '+(e&&e.name?e.name+' ':'')+(e&&e.message?e.message:e),'w');\n" +
            "  }\n" +
            "}\n" +
            "\n" +
            "// ---------- Medición ----------\n" +
            "// sRGB (0-255) a luz lineal (0-1): hay que linealizar ANTES de promediar.\n" +
            "const S2L=new Float32Array(256);\n" +
            "for(let i=0;i<256;i++){ const v=i/255; S2L[i]=v<=0.04045?v/12.92:Math.pow((v+0.055)/1.055,2.4); }\n" +
            "\n" +
            "// Media del recuadro (codificada y lineal), fracción de píxeles recortados y uniformidad espacial:\n" +
            "// desviación de las medias de 8x8 bloques, que ignora el ruido del sensor y detecta bordes o reflejos.\n" +
            "function meanRegion(w,h){\n" +
            "  const d=CX.getImageData(0,0,w,h).data;\n" +
            "  let r=0,g=0,b=0,lr=0,lg=0,lb=0,rec=0;\n" +
            "  const NB=8, bs=new Float64Array(NB*NB), bn=new Float64Array(NB*NB);\n" +
            "  for(let y=0;y<h;y++){\n" +
            "    const by=Math.min(NB-1,Math.floor(y*NB/h));\n" +
            "    for(let x=0;x<w;x++){\n" +
            "      const i=(y*w+x)*4, R=d[i], Gc=d[i+1], Bc=d[i+2];\n" +
            "      r+=R; g+=Gc; b+=Bc; lr+=S2L[R]; lg+=S2L[Gc]; lb+=S2L[Bc];\n" +
            "      if(R>=250||Gc>=250||Bc>=250) rec++;\n" +
            "      const k=by*NB+Math.min(NB-1,Math.floor(x*NB/w));\n" +
            "      bs[k]+=(R+Gc+Bc)/3; bn[k]++;\n" +
            "    }\n" +
            "  }\n" +
            "  const n=w*h; let s=0,s2=0,m=0;\n" +
            "  for(let k=0;k<NB*NB;k++){ if(bn[k]>0){ const v=bs[k]/bn[k]; s+=v; s2+=v*v; m++; } }\n" +
            "  const mu=s/Math.max(m,1);\n" +
            "  const o={r:r/n,g:g/n,b:b/n,lr:lr/n,lg:lg/n,lb:lb/n,rec:rec/n,stdBloques:Math.sqrt(Math.max(s2/Math.max(m,1)-mu*mu,0))};\n" +
            "  o.brillo=(o.r+o.g+o.b)/3; o.maxCh=Math.max(o.r,o.g,o.b);\n" +
            "  return o;\n" +
            "}\n" +
            "// Mide solo el recuadro rojo (42%-58% del cuadro) a resolución completa y aplica camGain.\n" +
            "function medirCentro(){\n" +
            "  const vw=V.videoWidth||1280, vh=V.videoHeight||720;\n" +
            "  const sx=Math.floor(vw*0.42), sy=Math.floor(vh*0.42), sw=Math.max(8,Math.floor(vw*0.16)), sh=Math.max(8,Math.floor(vh*0.16));\n" +
            "  if(C.width!==sw||C.height!==sh){ C.width=sw; C.height=sh; }\n" +
            "  CX.drawImage(V,sx,sy,sw,sh,0,0,sw,sh);\n" +
            "  const m=meanRegion(sw,sh);\n" +
            "  m.lr*=camGain.r; m.lg*=camGain.g; m.lb*=camGain.b;\n" +
            "  return m;\n" +
            "}\n" +
            "// El recuadro ve un borde, un reflejo o el fondo. umbralRef = brillo de referencia (el blanco).\n" +
            "function malEncuadre(m,umbralRef){ return m.stdBloques>Math.max(6,0.08*(umbralRef||m.brillo)); }\n" +
            "function saturado(m){ return m.rec>0.01 || m.maxCh>245; }\n" +
            "function pintarChips(c){\n" +
            "  document.getElementById('cr').textContent=Math.round(c.r);\n" +
            "  document.getElementById('cg').textContent=Math.round(c.g);\n" +
            "  document.getElementById('cb').textContent=Math.round(c.b);\n" +
            "}\n" +
            "function desv(a){ if(a.length<2)return 99; const m=a.reduce((x,y)=>x+y,0)/a.length; return Math.sqrt(a.reduce((s,v)=>s+(v-m)*(v-m),0)/a.length); }\n" +
            "\n" +
            "// Promedia varios cuadros (mínimo minCuadros) para una medición estable.\n" +
            "async function medidaEstable(ms,minCuadros){\n" +
            "  minCuadros=minCuadros||3;\n" +
            "  const t0=performance.now();\n" +
            "  const a={r:0,g:0,b:0,lr:0,lg:0,lb:0,stdBloques:0,rec:0}; let k=0;\n" +
            "  while(k<minCuadros || performance.now()-t0<ms){\n" +
            "    const c=medirCentro();\n" +
            "    a.r+=c.r;a.g+=c.g;a.b+=c.b; a.lr+=c.lr;a.lg+=c.lg;a.lb+=c.lb; a.stdBloques+=c.stdBloques;\n" +
            "    a.rec=Math.max(a.rec,c.rec); k++;\n" +
            "    pintarChips({r:a.r/k,g:a.g/k,b:a.b/k});\n" +
            "    await sleep(33);\n" +
            "  }\n" +
            "  const o={r:a.r/k,g:a.g/k,b:a.b/k,lr:a.lr/k,lg:a.lg/k,lb:a.lb/k,stdBloques:a.stdBloques/k,rec:a.rec};\n" +
            "  o.brillo=(o.r+o.g+o.b)/3; o.maxCh=Math.max(o.r,o.g,o.b);\n" +
            "  return o;\n" +
            "}\n" +
            "\n" +
            "function mediana(a){\n" +
            "  const s=a.slice().sort((x,y)=>x-y), k=s.length>>1;\n" +
            "  return s.length===0?0:(s.length%2?s[k]:(s[k-1]+s[k])/2);\n" +
            "}\n" +
            "// Mide el patrón que está en pantalla con el celular en la mano. Cada cuadro se acepta o se descarta:\n" +
            "// giro por encima de GIRO_MAX (tirón), inclinación de más de INCL_MAX respecto a la postura del\n" +
            "// inicio, mal encuadre o saturación. Con al menos minBuenos cuadros buenos y la ventana cumplida\n" +
            "// devuelve la MEDIANA por canal de los buenos (un cuadro raro no la mueve), su error típico relativo\n" +
            "// (1,2533·1,4826·MAD/√n, el de la mediana de una normal estimado de forma robusta) y su instante medio;\n" +
            "// si en maxMs no los junta, ok:false con el motivo que más descartó. Mientras espera, guía en vivo.\n" +
            "// Un cuadro idéntico al anterior es el mismo fotograma leído dos veces (el bucle va más rápido que la\n" +
            "// cámara, sobre todo con exposiciones largas): no cuenta, porque haría pasar por independientes dos\n" +
            "// lecturas iguales y el error típico saldría más pequeño de lo que es. Un cuadro plano (todo el\n" +
            "// recuadro igual, como el negro recortado a 0 de un OLED a oscuras) no se distingue por su valor y\n" +
            "// sí cuenta: si la cámara se congelara justo ahí, lo detecta el gris siguiente.\n" +
            "async function medirPatron(o){\n" +
            "  const ventana=o.ventana||700, minBuenos=o.minBuenos||8, maxMs=o.maxMs||6000, est=o.est;\n" +
            "  const t0=performance.now(), buenos=[], desc={giro:0,incl:0,encuadre:0,sat:0};\n" +
            "  let tGuia=0, ant=null;\n" +
            "  movLeer(); // el pico de giro empieza a contar ahora\n" +
            "  for(;;){\n" +
            "    if(cancelarPedido) throw errorMedicion('cancelado',0,'Calibración cancelada.');\n" +
            "    const c=medirCentro(), t=performance.now();\n" +
            "    if(ant && c.stdBloques>0.01 && c.lr===ant.lr && c.lg===ant.lg && c.lb===ant.lb){\n" +
            "      if((buenos.length>=minBuenos && t-t0>=ventana) || t-t0>=maxMs) break;\n" +
            "      await sleep(8);\n" +
            "      continue;\n" +
            "    }\n" +
            "    ant=c;\n" +
            "    const mv=movLeer();\n" +
            "    let motivo='';\n" +
            "    if(mv.giro>GIRO_MAX) motivo='giro';\n" +
            "    else if(mv.incl>INCL_MAX) motivo='incl';\n" +
            "    else if(malEncuadre(c,o.ref)) motivo='encuadre';\n" +
            "    else if(saturado(c)) motivo='sat';\n" +
            "    if(motivo) desc[motivo]++; else{ c.t=t; buenos.push(c); }\n" +
            "    if(est){\n" +
            "      est.total++; if(motivo) est[motivo]++;\n" +
            "      if(mov.conGiro){ est.sumGiro+=mv.giro; est.nGiro++; if(mv.giro>est.maxGiro) est.maxGiro=mv.giro; }\n" +
            "      if(mv.incl>est.maxIncl) est.maxIncl=mv.incl;\n" +
            "    }\n" +
            "    pintarChips(c);\n" +
            "    if(o.etiqueta && t-tGuia>=250){ tGuia=t; guia(textoEspera(motivo,mv,o.etiqueta),motivo?'var(--warn)':'var(--cy)'); }\n" +
            "    if(buenos.length>=minBuenos && t-t0>=ventana) break;\n" +
            "    if(t-t0>=maxMs) break;\n" +
            "    await sleep(33);\n" +
            "  }\n" +
            "  if(buenos.length<minBuenos){\n" +
            "    const nMov=desc.giro+desc.incl, distintos=buenos.length+nMov+desc.encuadre+desc.sat;\n" +
            "    const motivo=distintos<3?'camara':(nMov>=desc.encuadre && nMov>=desc.sat)?'movimiento':(desc.encuadre>=desc.sat?'encuadre':'sat');\n" +
            "    return {ok:false,motivo:motivo,buenos:buenos.length,desc:desc};\n" +
            "  }\n" +
            "  const f=k=>mediana(buenos.map(c=>c[k]));\n" +
            "  const m={ok:true,r:f('r'),g:f('g'),b:f('b'),lr:f('lr'),lg:f('lg'),lb:f('lb'),stdBloques:f('stdBloques'),rec:f('rec'),\n" +
            "           t:buenos.reduce((s,c)=>s+c.t,0)/buenos.length,buenos:buenos.length,desc:desc};\n" +
            "  const se=(k,med)=>1.2533*1.4826*mediana(buenos.map(c=>Math.abs(c[k]-med)))/Math.sqrt(buenos.length)/Math.max(med,1e-6);\n" +
            "  m.sr=se('lr',m.lr); m.sg=se('lg',m.lg); m.sb=se('lb',m.lb);\n" +
            "  m.brillo=(m.r+m.g+m.b)/3; m.maxCh=Math.max(m.r,m.g,m.b);\n" +
            "  return m;\n" +
            "}\n" +
            "function textoEspera(motivo,mv,etiqueta){\n" +
            "  if(motivo==='giro') return 'Quieto un momento... (midiendo '+etiqueta+')';\n" +
            "  if(motivo==='incl') return 'Vuelve a la posición del inicio: estás inclinado '+Math.round(mv.incl)+'° respecto al principio.';\n" +
            "  if(motivo==='encuadre') return 'Vuelve a centrar el recuadro rojo en el monitor.';\n" +
            "  if(motivo==='sat') return 'La cámara se satura: no acerques el celular al monitor.';\n" +
            "  return 'Midiendo '+etiqueta+'... mantén el celular quieto.';\n" +
            "}\n" +
            "\n" +
            "// ---------- Vista previa ----------\n" +
            "// Los chips R/G/B se actualizan siempre para que se vea que la cámara sigue midiendo; el texto de\n" +
            "// guía se congela durante la calibración porque el proceso muestra sus propios mensajes.\n" +
            "async function bucleVivo(){\n" +
            "  while(live){\n" +
            "    const c=medirCentro();\n" +
            "    pintarChips(c);\n" +
            "    pintarPulso();\n" +
            "    if(!calibrando && !tokenMalo){\n" +
            "      const dCm=distanciaCm();\n" +
            "      const minCm=capFocus?Math.round((capFocus.min||0)*100):0;\n" +
            "      const cerca=Math.max(12,minCm+3), lejos=40;\n" +
            "      hist.push(c.brillo); if(hist.length>12) hist.shift();\n" +
            "      if(malEncuadre(c)) guia('Centra el celular: el recuadro rojo ve el borde de la pantalla, un reflejo o el fondo.','var(--warn)');\n" +
            "      else if(dCm!==null && dCm>lejos) guia('Lejos ('+dCm+' cm): acércate a unos '+cerca+'-'+lejos+' cm.','var(--warn)');\n" +
            "      else if(dCm!==null && dCm<cerca) guia('Muy cerca ('+dCm+' cm): aléjate a unos '+cerca+'-'+lejos+' cm.','var(--warn)');\n" +
            "      else if(saturado(c)) guia('Se ve saturado: baja un poco el brillo del monitor.','var(--warn)');\n" +
            "      else if(c.brillo<45) guia('Muy oscuro: sube el brillo del monitor o acércate un poco.','var(--warn)');\n" +
            "      else if(pulsoMovido) guia('Mantén el celular firme: sujétalo con las dos manos y apoya los codos.','var(--warn)');\n" +
            "      else if(desv(hist)>4) guia('Enfocando... mantén el celular firme.','var(--mut)');\n" +
            "      else guia('Listo'+(dCm!==null?' ('+dCm+' cm)':'')+'. Pulsa Iniciar calibración.','var(--ok)');\n" +
            "    }\n" +
            "    await sleep(120);\n" +
            "  }\n" +
            "}\n" +
            "\n" +
            "// ---------- Exposición y balance de blancos ----------\n" +
            "// Fija la exposición para que el blanco del monitor quede en 180-225 sin recorte. Sin exposición fija\n" +
            "// la cámara compensa cada gris y la medición no sirve. Bisección logarítmica sobre exposureTime;\n" +
            "// si el navegador solo deja 'manual' sin tiempo, se fija la que eligió la automática sobre el blanco.\n" +
            "async function ajustarExposicion(){\n" +
            "  const k=caps();\n" +
            "  if(!tiene(k.exposureMode,'manual')) return {ok:false,motivo:'sin_manual'};\n" +
            "  if(!k.exposureTime){\n" +
            "    await aplicar({exposureMode:'continuous'}); await sleep(1200);\n" +
            "    await aplicar({exposureMode:'manual'}); await sleep(300);\n" +
            "    const m=await medidaEstable(300,3);\n" +
            "    if(saturado(m)) return {ok:false,motivo:'saturado'};\n" +
            "    if(m.maxCh<60) return {ok:false,motivo:'oscuro'};\n" +
            "    return {ok:true};\n" +
            "  }\n" +
            "  let lo=Math.max(k.exposureTime.min||0,1e-4), hi=Math.max(k.exposureTime.max||lo,lo);\n" +
            "  let et=ajustes().exposureTime;\n" +
            "  if(!(et>0)) et=Math.sqrt(lo*hi);\n" +
            "  et=Math.min(hi,Math.max(lo,et));\n" +
            "  let mejor=null, ultimoSat=false;\n" +
            "  for(let i=0;i<12;i++){\n" +
            "    if(!(await aplicar({exposureMode:'manual',exposureTime:et}))) return {ok:false,motivo:'sin_manual'};\n" +
            "    await sleep(250);\n" +
            "    const m=await medidaEstable(200,3);\n" +
            "    const sat=m.rec>=0.005 || m.maxCh>225;\n" +
            "    if(!sat && m.maxCh>=180) return {ok:true};\n" +
            "    if(m.rec<0.005 && m.maxCh>=100 && m.maxCh<=240 && (!mejor || Math.abs(m.maxCh-200)<Math.abs(mejor.v-200))) mejor={et:et,v:m.maxCh};\n" +
            "    ultimoSat=sat;\n" +
            "    if(sat) hi=et; else lo=et;\n" +
            "    if(hi/lo<1.02) break;\n" +
            "    et=Math.sqrt(lo*hi);\n" +
            "  }\n" +
            "  if(mejor){ await aplicar({exposureMode:'manual',exposureTime:mejor.et}); await sleep(250); return {ok:true,relajado:true}; }\n" +
            "  return {ok:false,motivo:ultimoSat?'saturado':'oscuro'};\n" +
            "}\n" +
            "async function bloquearWB(){\n" +
            "  if(!tiene(caps().whiteBalanceMode,'manual')) return false;\n" +
            "  return await aplicar({whiteBalanceMode:'manual'});\n" +
            "}\n" +
            "async function liberarCamara(){\n" +
            "  const k=caps();\n" +
            "  if(tiene(k.exposureMode,'continuous')) await aplicar({exposureMode:'continuous'});\n" +
            "  // Con la hoja, el balance de blancos se queda fijo: es la referencia de las próximas calibraciones.\n" +
            "  if(!hojaOk && tiene(k.whiteBalanceMode,'continuous')) await aplicar({whiteBalanceMode:'continuous'});\n" +
            "}\n" +
            "function textoExposicion(motivo){\n" +
            "  if(motivo==='saturado') return 'La cámara se satura incluso con la exposición mínima: baja el BRILLO del monitor o aleja un poco el celular.';\n" +
            "  if(motivo==='oscuro') return 'La cámara ve el monitor muy oscuro incluso con la exposición máxima: sube el brillo del monitor o acerca el celular.';\n" +
            "  return 'Este navegador no deja fijar la exposición de la cámara: usa un celular Android con Chrome.';\n" +
            "}\n" +
            "\n" +
            "// ---------- Calibración del sensor con HOJA BLANCA ----------\n" +
            "// Con la luz de día de referencia, el balance de blancos se fija sobre la hoja y las ganancias que\n" +
            "// la dejan neutra se aplican a todas las mediciones: así se corrige también el punto blanco.\n" +
            "// Sin hoja la cámara se adapta al blanco del propio monitor y solo se corrige el balance de grises.\n" +
            "async function calibrarCamaraHoja(){\n" +
            "  if(!track){ setStatus('Enciende la cámara primero.','var(--warn)'); return; }\n" +
            "  calibrando=true; bloquearUI(true);\n" +
            "  try{\n" +
            "    await api('/api/close'); // sin patrón, para que el monitor no tiña la hoja\n" +
            "    camGain={r:1,g:1,b:1}; hojaOk=false;\n" +
            "    const k=caps();\n" +
            "    if(tiene(k.whiteBalanceMode,'continuous')) await aplicar({whiteBalanceMode:'continuous'});\n" +
            "    if(tiene(k.exposureMode,'continuous')) await aplicar({exposureMode:'continuous'});\n" +
            "    guia('Apunta a una HOJA BLANCA con buena luz de día (sin sombras). Llena el recuadro y mantén firme.','var(--cy)');\n" +
            "    let ok=false;\n" +
            "    for(let i=0;i<60;i++){\n" +
            "      const c=medirCentro();\n" +
            "      if(!malEncuadre(c) && c.brillo>60 && !saturado(c)){ ok=true; break; }\n" +
            "      await sleep(150);\n" +
            "    }\n" +
            "    if(!ok){ setStatus('No se logró ver la hoja de forma uniforme. Reintenta con más luz, sin sombras y llenando el recuadro rojo.','var(--warn)'); return; }\n" +
            "    guia('Fijando balance de blancos y exposición...','var(--cy)');\n" +
            "    await sleep(1000); // que el balance automático termine de adaptarse a la hoja\n" +
            "    const wb=await bloquearWB();\n" +
            "    if(!wb){ setStatus('Este navegador no deja fijar el balance de blancos: la referencia de la hoja no serviría. Calibra sin hoja (solo balance de grises).','var(--warn)'); return; }\n" +
            "    await ajustarExposicion();\n" +
            "    setStatus('Midiendo la hoja...');\n" +
            "    const m=await medidaEstable(1500,10);\n" +
            "    if(saturado(m)){ setStatus('Hoja saturada: menos luz directa sobre la hoja, y reintenta.','var(--warn)'); return; }\n" +
            "    if(m.brillo<45){ setStatus('Hoja muy oscura: más luz, y reintenta.','var(--warn)'); return; }\n" +
            "    const mean=(m.lr+m.lg+m.lb)/3;\n" +
            "    const g={r:mean/Math.max(m.lr,1e-5), g:mean/Math.max(m.lg,1e-5), b:mean/Math.max(m.lb,1e-5)};\n" +
            "    if(Math.max(g.r,g.g,g.b)>1.5 || Math.min(g.r,g.g,g.b)<0.66){\n" +
            "      setStatus('La hoja no se ve blanca (luz muy cálida o de color). Usa luz de día indirecta y reintenta.','var(--warn)');\n" +
            "      return;\n" +
            "    }\n" +
            "    camGain=g; hojaOk=true;\n" +
            "    B_hoja.textContent='Cámara calibrada con hoja (rehacer)';\n" +
            "    setStatus('Cámara calibrada con la hoja (R '+g.r.toFixed(2)+', G '+g.g.toFixed(2)+', B '+g.b.toFixed(2)+'). Vuelve a apuntar al monitor y pulsa Iniciar calibración.','var(--ok)');\n" +
            "    logPc('Cámara calibrada con hoja blanca: R '+g.r.toFixed(3)+' G '+g.g.toFixed(3)+' B '+g.b.toFixed(3));\n" +
            "    guia('');\n" +
            "  }catch(e){\n" +
            "    setStatus('Error: '+(e&&e.message?e.message:e),'var(--err)');\n" +
            "  }finally{\n" +
            "    if(!hojaOk) await liberarCamara();\n" +
            "    else if(tiene(caps().exposureMode,'continuous')) await aplicar({exposureMode:'continuous'});\n" +
            "    try{ await api('/api/show_pattern?v=170'); }catch(e){}\n" +
            "    calibrando=false; bloquearUI(false);\n" +
            "  }\n" +
            "}\n" +
            "\n" +
            "// ---------- Calibración del monitor (barrido de grises + LUT en el PC) ----------\n" +
            "function errorMedicion(tipo,nivel,texto){ const e=new Error(texto); e.tipo=tipo; e.nivel=nivel; return e; }\n" +
            "\n" +
            "function textoFallo(motivo,v){\n" +
            "  const que=v===255?'el blanco':'el gris '+v;\n" +
            "  if(motivo==='encuadre') return 'Se perdió el encuadre en '+que+' (el recuadro rojo ve el borde de la pantalla, un reflejo o el fondo). Céntralo y vuelve a intentarlo.';\n" +
            "  if(motivo==='sat') return 'La cámara se saturó en '+que+' (cambió la luz o el celular se acercó). Vuelve a intentarlo sin acercarlo.';\n" +
            "  if(motivo==='camara') return 'La cámara del celular dejó de enviar imagen al medir '+que+'. Vuelve a intentarlo; si se repite, cierra las otras apps que usen la cámara.';\n" +
            "  return 'No se pudo medir '+que+': el celular se movió demasiado (temblor fuerte o inclinado respecto al inicio). Sujétalo con las dos manos, apoya los codos y vuelve a intentarlo.';\n" +
            "}\n" +
            "// Mide un nivel esperando al pulso: hasta 6 s por intento y un segundo intento, con el patrón\n" +
            "// reenviado, antes de dar la calibración por fallida.\n" +
            "async function medirNivel(v,etiqueta,refBrillo,est){\n" +
            "  let m=null;\n" +
            "  for(let intento=1;intento<=2;intento++){\n" +
            "    if(intento>1){ await apiOk('/api/show_pattern?v='+v,1,8000); await sleep(300); }\n" +
            "    m=await medirPatron({ref:refBrillo,est:est,etiqueta:etiqueta});\n" +
            "    if(m.ok) return m;\n" +
            "  }\n" +
            "  throw errorMedicion(m.motivo,v,textoFallo(m.motivo,v));\n" +
            "}\n" +
            "\n" +
            "// Blanco de control interpolado por canal en el instante t, entre los blancos de antes y de después.\n" +
            "function blancoEn(bl,t){\n" +
            "  if(t<=bl[0].t) return bl[0];\n" +
            "  for(let i=1;i<bl.length;i++){\n" +
            "    if(t<=bl[i].t){\n" +
            "      const a=bl[i-1], b=bl[i], u=(t-a.t)/Math.max(b.t-a.t,1);\n" +
            "      return {lr:a.lr+u*(b.lr-a.lr), lg:a.lg+u*(b.lg-a.lg), lb:a.lb+u*(b.lb-a.lb)};\n" +
            "    }\n" +
            "  }\n" +
            "  return bl[bl.length-1];\n" +
            "}\n" +
            "\n" +
            "function nuevaEstadistica(){ return {total:0,giro:0,incl:0,encuadre:0,sat:0,sumGiro:0,nGiro:0,maxGiro:0,maxIncl:0}; }\n" +
            "// Resumen de una pasada para el log del PC (logPc recorta a 280 caracteres).\n" +
            "function textoEst(e,b){\n" +
            "  const d=e.giro+e.incl+e.encuadre+e.sat;\n" +
            "  return 'descartados '+d+'/'+e.total+' cuadros (giro '+e.giro+', inclinación '+e.incl+', encuadre '+e.encuadre+', saturación '+e.sat+')'+\n" +
            "    (mov.conGiro?', giro medio '+(e.sumGiro/Math.max(e.nGiro,1)).toFixed(1)+' máx '+e.maxGiro.toFixed(1):'')+\n" +
            "    (mov.conGrav?', inclinación máx '+e.maxIncl.toFixed(1)+'°':'')+', '+textoSensores()+\n" +
            "    (b?', deriva del blanco '+(b.dBr*100).toFixed(1)+' % (canales '+(b.dCh*100).toFixed(1)+' %)':'');\n" +
            "}\n" +
            "\n" +
            "// Un barrido con el blanco intercalado: W,0,1,W,2,3,W,4,5,W,6,7,8 (el último gris, 255, es también el\n" +
            "// blanco final). Dentro de una pasada la LUT no cambia y el blanco es siempre el mismo estímulo: lo que\n" +
            "// varíe es deriva lenta (la postura se va moviendo, el panel se calienta) y se corrige multiplicando\n" +
            "// cada gris por w0/w(t), con w(t) interpolado por canal entre los blancos vecinos. Si los blancos\n" +
            "// cambian más de un 6 % de brillo o un 2 % entre canales, la pasada se marca como movida. Al PC van\n" +
            "// también el error típico de cada gris, los blancos crudos con el suyo y los instantes (s desde el\n" +
            "// primer blanco): con eso el modelo pondera cada medida y separa la deriva del ruido.\n" +
            "async function barrido(n,iter,maxIter,refBrillo,est){\n" +
            "  const pasos=[];\n" +
            "  for(let L=0;L<n;L++){ if(L===0 || (L%2===0 && L<n-1)) pasos.push(-1); pasos.push(L); }\n" +
            "  const grises=[], blancos=[];\n" +
            "  for(let p=0;p<pasos.length;p++){\n" +
            "    if(cancelarPedido) throw errorMedicion('cancelado',0,'Calibración cancelada.');\n" +
            "    const L=pasos[p], v=L<0?255:Math.round(255*L/(n-1));\n" +
            "    const nombre=L<0?'blanco de control':'gris '+(L+1)+' de '+n+' ('+v+')';\n" +
            "    setStatus('Pasada '+iter+' de hasta '+maxIter+': '+nombre+'. Mantén el celular quieto.');\n" +
            "    await apiOk('/api/show_pattern?v='+v,1,8000);\n" +
            "    await sleep(p===0?700:450); // respuesta del panel y de la cámara\n" +
            "    const m=await medirNivel(v,'el '+nombre,refBrillo,est);\n" +
            "    if(L<0 || L===n-1) blancos.push(m);\n" +
            "    if(L>=0) grises[L]=m;\n" +
            "  }\n" +
            "  const w0=blancos[0], mr=[], mg=[], mb=[];\n" +
            "  for(let L=0;L<n;L++){\n" +
            "    const m=grises[L], w=blancoEn(blancos,m.t);\n" +
            "    mr.push(m.lr*w0.lr/Math.max(w.lr,1e-6));\n" +
            "    mg.push(m.lg*w0.lg/Math.max(w.lg,1e-6));\n" +
            "    mb.push(m.lb*w0.lb/Math.max(w.lb,1e-6));\n" +
            "  }\n" +
            "  const Y=w=>(w.lr+w.lg+w.lb)/3, y0=Math.max(Y(w0),1e-6);\n" +
            "  let dBr=0, dCh=0;\n" +
            "  for(let i=1;i<blancos.length;i++){\n" +
            "    const w=blancos[i], k=Math.max(Y(w)/y0,1e-6);\n" +
            "    dBr=Math.max(dBr,Math.abs(k-1));\n" +
            "    dCh=Math.max(dCh,Math.abs(w.lr/Math.max(w0.lr,1e-6)/k-1),Math.abs(w.lg/Math.max(w0.lg,1e-6)/k-1),Math.abs(w.lb/Math.max(w0.lb,1e-6)/k-1));\n" +
            "  }\n" +
            "  const t0=blancos[0].t, col=(a,k)=>a.map(x=>x[k]), seg=a=>a.map(x=>(x.t-t0)/1000);\n" +
            "  return {mr:mr,mg:mg,mb:mb,w0:w0,dBr:dBr,dCh:dCh,movida:dBr>0.06||dCh>0.02,\n" +
            "          sr:col(grises,'sr'),sg:col(grises,'sg'),sb:col(grises,'sb'),\n" +
            "          wr:col(blancos,'lr'),wg:col(blancos,'lg'),wb:col(blancos,'lb'),\n" +
            "          swr:col(blancos,'sr'),swg:col(blancos,'sg'),swb:col(blancos,'sb'),\n" +
            "          tw:seg(blancos),tg:seg(grises)};\n" +
            "}\n" +
            "\n" +
            "function bloquearUI(on){\n" +
            "  B_cam.disabled=on||!!track;\n" +
            "  B_hoja.disabled=on||!track;\n" +
            "  B_close.disabled=on||!track;\n" +
            "  B_reset.disabled=on;\n" +
            "  if(!enBarrido) B_start.disabled=on||!track||!tiene(caps().exposureMode,'manual');\n" +
            "}\n" +
            "\n" +
            "async function calibrar(){\n" +
            "  if(!track){ setStatus('Enciende la cámara primero.','var(--warn)'); return; }\n" +
            "  calibrando=true; cancelarPedido=false; bloquearUI(true);\n" +
            "  enBarrido=true; B_start.disabled=false; B_start.textContent='Cancelar calibración'; B_start.className='ghost';\n" +
            "  const n=9, maxIter=5, lista=(a,d)=>a.map(x=>x.toFixed(d)).join(',');\n" +
            "  let sesion=false, estActual=null;\n" +
            "  try{\n" +
            "    guia('Preparando la cámara...','var(--cy)');\n" +
            "    // La sesión va antes que la exposición: pone la rampa neutra y la exposición se ajusta sobre el\n" +
            "    // blanco que de verdad se va a medir (con una calibración anterior aplicada, el blanco sube al\n" +
            "    // quitarla y la cámara podía saturarse en el primer barrido).\n" +
            "    await apiOk('/api/begin',0,8000);\n" +
            "    sesion=true;\n" +
            "    setStatus('Ajustando la exposición sobre el blanco...');\n" +
            "    await apiOk('/api/show_pattern?v=255',1,8000);\n" +
            "    await sleep(900);\n" +
            "    const exp=await ajustarExposicion();\n" +
            "    if(!exp.ok) throw errorMedicion('exposicion',255,textoExposicion(exp.motivo));\n" +
            "    if(!hojaOk) await bloquearWB(); // con hoja ya está fijo sobre la hoja\n" +
            "    if(cancelarPedido) throw errorMedicion('cancelado',0,'Calibración cancelada.');\n" +
            "    setStatus('Midiendo el blanco de referencia...');\n" +
            "    const ref=await medirNivel(255,'el blanco de referencia',undefined,null);\n" +
            "    movFijarReferencia(); // postura del inicio: el barrido espera si el celular se inclina respecto a ella\n" +
            "\n" +
            "    // Prueba de efecto: Windows puede aceptar la rampa y la pantalla no cambiar (gestión automática del\n" +
            "    // color no detectada, ajustes del controlador, adaptadores). Se baja el blanco de la rampa y se mide\n" +
            "    // si la pantalla baja de verdad; si no, calibrar no tendría ningún efecto.\n" +
            "    setStatus('Comprobando que Windows aplica la corrección...');\n" +
            "    const pr=await apiOk('/api/prueba_rampa?on=1',0,8000);\n" +
            "    if(pr.factor>0){\n" +
            "      await sleep(600);\n" +
            "      const mp=await medirNivel(255,'la prueba de corrección',undefined,null);\n" +
            "      await apiOk('/api/prueba_rampa?on=0',1,8000);\n" +
            "      const lin=m=>(m.lr+m.lg+m.lb)/3;\n" +
            "      const obs=1-lin(mp)/Math.max(lin(ref),1e-6), esp=1-Math.pow(pr.factor,2.2), umbral=Math.min(0.10,0.5*esp);\n" +
            "      logPc('Prueba de efecto: blanco de la rampa al '+Math.round(pr.factor*100)+' %, la pantalla bajó un '+(obs*100).toFixed(1)+' % (esperado ~'+Math.round(esp*100)+' %)',obs<umbral?'w':'i');\n" +
            "      if(obs<umbral){ const e=new Error(textoErrorApi('sin_efecto')); e.api='sin_efecto'; throw e; }\n" +
            "      await sleep(400);\n" +
            "    }else{\n" +
            "      logPc('Prueba de efecto omitida: Windows rechazó la rampa de prueba','w');\n" +
            "    }\n" +
            "\n" +
            "    // Cada pasada mide con la corrección anterior aplicada y el PC (ModeloCalibracion) decide con\n" +
            "    // todas juntas si hace falta otra; cada pasada se normaliza por su propio blanco, así que da igual\n" +
            "    // que el celular no esté exactamente a la misma distancia que en la anterior.\n" +
            "    let ultimo=null, nota='';\n" +
            "    for(let iter=1; iter<=maxIter; iter++){\n" +
            "      guia('Mantén el celular quieto durante el barrido...','var(--cy)');\n" +
            "      let b=null;\n" +
            "      for(let rep=0; rep<2; rep++){\n" +
            "        estActual=nuevaEstadistica();\n" +
            "        const bi=await barrido(n,iter,maxIter,ref.brillo,estActual);\n" +
            "        logPc('Pasada '+iter+(rep?' repetida':'')+': '+textoEst(estActual,bi),bi.movida?'w':'i');\n" +
            "        estActual=null;\n" +
            "        const movimiento=x=>Math.max(x.dBr/0.06,x.dCh/0.02);\n" +
            "        if(!b || movimiento(bi)<movimiento(b)) b=bi; // si se repite, vale la pasada más quieta de las dos\n" +
            "        if(!bi.movida) break;\n" +
            "        if(rep===0){\n" +
            "          setStatus('Te moviste mucho durante la pasada (el blanco cambió un '+(Math.max(bi.dBr,bi.dCh)*100).toFixed(1)+' %). Se repite una vez: sujeta el celular con las dos manos y apoya los codos.','var(--warn)');\n" +
            "          await sleep(2500);\n" +
            "        }\n" +
            "      }\n" +
            "      setStatus('Calculando la corrección...');\n" +
            "      const r=await apiOk('/api/build_lut?n='+n+'&hoja='+(hojaOk?1:0)+\n" +
            "        '&r='+lista(b.mr,6)+'&g='+lista(b.mg,6)+'&b='+lista(b.mb,6)+\n" +
            "        '&sr='+lista(b.sr,5)+'&sg='+lista(b.sg,5)+'&sb='+lista(b.sb,5)+\n" +
            "        '&wr='+lista(b.wr,6)+'&wg='+lista(b.wg,6)+'&wb='+lista(b.wb,6)+\n" +
            "        '&swr='+lista(b.swr,5)+'&swg='+lista(b.swg,5)+'&swb='+lista(b.swb,5)+\n" +
            "        '&wt='+lista(b.tw,3)+'&gt='+lista(b.tg,3),0,10000);\n" +
            "      if(r.estado==='sin_sesion'){ const e=new Error(textoErrorApi('sin_sesion')); e.api='sin_sesion'; throw e; }\n" +
            "      if(r.estado==='datos_invalidos'){\n" +
            "        // Hasta la pasada 2 ninguna corrección quedó medida: guardar sería guardar la identidad como si\n" +
            "        // fuera una calibración, así que se para y se restauran los colores anteriores.\n" +
            "        if(iter<=2) throw errorMedicion(r.estado,0,(r.motivo||'Medición no válida.')+(iter>1?' Sin esta pasada no se puede comprobar la corrección, así que no se cambió nada.':'')+' Vuelve a intentarlo.');\n" +
            "        nota=' La pasada '+iter+' no se pudo usar ('+(r.motivo||r.estado)+').'; // al guardar queda la mejor medida\n" +
            "        if(ultimo) ultimo.motivo=''; // hablaba de la LUT que no llegó a medirse y que al guardar se descarta\n" +
            "        break;\n" +
            "      }\n" +
            "      // En la primera pasada solo hay la respuesta nativa: si Windows no acepta ninguna corrección no\n" +
            "      // hay nada que guardar, y se restauran los colores anteriores.\n" +
            "      if(r.estado==='rechazada' && iter===1) throw errorMedicion(r.estado,0,'Windows no aceptó ninguna corrección de color, ni siquiera recortada. No se cambió nada.');\n" +
            "      ultimo=r;\n" +
            "      if(!r.seguir) break; // el modelo dio la corrección por confirmada, o eligió la mejor medida\n" +
            "    }\n" +
            "    setStatus('Guardando la calibración...');\n" +
            "    const fin=await apiOk('/api/finish',0,15000);\n" +
            "    sesion=false;\n" +
            "    let t='Calibración terminada'+(hojaOk?' con referencia de hoja (grises y punto blanco).':' sin hoja (solo balance de grises; calibra la cámara con una hoja para corregir también el blanco).');\n" +
            "    if(ultimo && !ultimo.seguir && ultimo.mensaje) t+=' '+ultimo.mensaje;\n" +
            "    else if(ultimo && ultimo.dev>=0) t+=' Desviación medida en la última pasada: '+(ultimo.dev*100).toFixed(1)+' %.';\n" +
            "    if(ultimo && (ultimo.estado==='atenuada' || ultimo.estado==='rechazada') && ultimo.motivo) t+=' '+ultimo.motivo;\n" +
            "    if(fin.nota) t+=' Al guardar, '+fin.nota+'.';\n" +
            "    t+=fin.perfil?' Guardada en un perfil de color: se mantiene al reiniciar.':' Aplicada, pero no se pudo guardar el perfil de color: se perderá al reiniciar el PC.';\n" +
            "    t+=nota+' Pulsa Ver resultado para revisar el color.';\n" +
            "    setStatus(t,fin.perfil?'var(--ok)':'var(--warn)');\n" +
            "    guia('');\n" +
            "  }catch(e){\n" +
            "    if(sesion) await api('/api/abort',1,8000);\n" +
            "    if(estActual && estActual.total>0) logPc('Pasada interrumpida: '+textoEst(estActual,null),'w');\n" +
            "    let t=(e&&e.message)?e.message:String(e);\n" +
            "    if(e && e.tipo==='cancelado') t='Calibración cancelada. Se restauraron los colores anteriores.';\n" +
            "    setStatus(t,(e&&(e.tipo==='cancelado'||e.api==='cancelado'))?'var(--warn)':'var(--err)');\n" +
            "    guia('');\n" +
            "    if(!(e&&(e.tipo==='cancelado'||e.api==='cancelado'||e.api==='token'))) logPc('Calibración fallida: '+t,'w');\n" +
            "  }finally{\n" +
            "    mov.ref=null; // la inclinación solo se vigila durante la calibración\n" +
            "    await liberarCamara();\n" +
            "    try{ if(!tokenMalo) await api('/api/show_pattern?v=170',0,5000); }catch(e){}\n" +
            "    enBarrido=false; B_start.textContent='2) Iniciar calibración'; B_start.className='primary';\n" +
            "    calibrando=false; bloquearUI(false);\n" +
            "  }\n" +
            "}\n" +
            "\n" +
            "B_cam.onclick=encenderCamara;\n" +
            "B_hoja.onclick=calibrarCamaraHoja;\n" +
            "B_start.onclick=()=>{\n" +
            "  if(enBarrido){ cancelarPedido=true; B_start.disabled=true; setStatus('Cancelando...','var(--warn)'); return; }\n" +
            "  calibrar();\n" +
            "};\n" +
            "B_close.onclick=async()=>{\n" +
            "  const r=await api('/api/close');\n" +
            "  if(r.ok) setStatus('Patrón cerrado. Revisa el color en el PC. Puedes volver a Iniciar calibración.');\n" +
            "  else if(!tokenMalo) setStatus(textoErrorApi(r.error),'var(--err)');\n" +
            "};\n" +
            "B_reset.onclick=async()=>{\n" +
            "  B_reset.disabled=true;\n" +
            "  try{\n" +
            "    const r=await api('/api/reset',1,15000);\n" +
            "    if(r.ok) setStatus('Colores restablecidos: rampa neutra y sin perfil de calibración de VelmeRa.','var(--ok)');\n" +
            "    else if(!tokenMalo) setStatus(textoErrorApi(r.error),'var(--err)');\n" +
            "  }finally{ B_reset.disabled=calibrando; }\n" +
            "};\n";

        // Página del celular: el mismo script que /app.js, incrustado.
        private const string PAGINA =
            "<!doctype html>\n" +
            "<html lang='es'><head>\n" +
            "<meta charset='utf-8'>\n" +
            "<meta name='viewport' content='width=device-width, initial-scale=1, maximum-scale=1, user-scalable=no'>\n" +
            "<title>VelmeRa - Calibrar Color</title>\n" +
            "<style>\n" +
            "  :root{--cy:#00e0d0;--bg:#0b1020;--card:#151b2e;--tx:#e8ecf5;--mut:#8b93a7;--ok:#3ad07a;--warn:#ffb347;--err:#ff6b6b}\n" +
            "  *{box-sizing:border-box} body{margin:0;font-family:Segoe UI,system-ui,sans-serif;background:var(--bg);color:var(--tx)}\n" +
            "  header{padding:14px 16px;border-bottom:1px solid #23304e;text-align:center}\n" +
            "  header b{color:var(--cy)}\n" +
            "  .wrap{padding:16px;max-width:520px;margin:0 auto}\n" +
            "  .card{background:var(--card);border:1px solid #23304e;border-radius:12px;padding:14px;margin-bottom:14px}\n" +
            "  video{width:100%;border-radius:10px;background:#000;display:block}\n" +
            "  .roi{position:relative}\n" +
            "  .guide{position:absolute;left:42%;top:42%;width:16%;height:16%;border:3px solid #ff3b3b;border-radius:6px;pointer-events:none;box-shadow:0 0 0 9999px rgba(0,0,0,.15)}\n" +
            "  button{width:100%;padding:14px;border:0;border-radius:10px;font-size:16px;font-weight:700;cursor:pointer;margin-top:8px}\n" +
            "  button:disabled{opacity:.4}\n" +
            "  .primary{background:var(--cy);color:#042}\n" +
            "  .ghost{background:#22304e;color:var(--tx)}\n" +
            "  .st{font-size:15px;color:var(--mut);min-height:22px;margin-top:10px;line-height:1.35}\n" +
            "  .big{font-size:16px;font-weight:700;color:var(--cy)}\n" +
            "  .guidance{font-size:16px;font-weight:700;margin:8px 0;min-height:24px;line-height:1.3}\n" +
            "  .row{display:flex;gap:8px;margin-top:10px}\n" +
            "  .chip{flex:1;text-align:center;background:#0e1526;border:1px solid #23304e;border-radius:8px;padding:8px;font-variant-numeric:tabular-nums;font-weight:700}\n" +
            "  .chip small{display:block;color:var(--mut);font-weight:400}\n" +
            "  .pasos{color:var(--mut);font-size:14px;margin:0;padding-left:20px;line-height:1.5}\n" +
            "  .pulso{font-size:14px;font-weight:700;color:var(--mut);text-align:center;margin-top:10px;min-height:20px}\n" +
            "</style></head>\n" +
            "<body>\n" +
            "<header><b>VelmeRa</b> - Calibrar color de pantalla</header>\n" +
            "<div class='wrap'>\n" +
            "  <div class='card'>\n" +
            "    <div class='roi'>\n" +
            "      <video id='v' playsinline autoplay muted></video>\n" +
            "      <div class='guide'></div>\n" +
            "    </div>\n" +
            "    <div id='guidance' class='guidance'>Pulsa Encender cámara para empezar.</div>\n" +
            "    <div class='row'>\n" +
            "      <div class='chip'><small>R</small><span id='cr'>-</span></div>\n" +
            "      <div class='chip'><small>G</small><span id='cg'>-</span></div>\n" +
            "      <div class='chip'><small>B</small><span id='cb'>-</span></div>\n" +
            "    </div>\n" +
            "    <div id='pulso' class='pulso'></div>\n" +
            "  </div>\n" +
            "  <div class='card'>\n" +
            "    <button id='cam' class='primary'>1) Encender cámara</button>\n" +
            "    <button id='hoja' class='ghost' disabled>Calibrar cámara con hoja blanca (opcional, corrige también el blanco)</button>\n" +
            "    <button id='start' class='primary' disabled>2) Iniciar calibración</button>\n" +
            "    <button id='closep' class='ghost' disabled>Ver resultado (cerrar patrón)</button>\n" +
            "    <button id='reset' class='ghost'>Restablecer colores</button>\n" +
            "    <div id='status' class='st big'>Listo.</div>\n" +
            "  </div>\n" +
            "  <div class='card'>\n" +
            "    <ol class='pasos'>\n" +
            "      <li>Pon el brillo que usas siempre. Si el monitor tiene el HDR o la gestión automática del color encendidos, VelmeRa los apaga solo cuando lo aceptas en el PC.</li>\n" +
            "      <li>Apunta el celular al centro del monitor a unos 15-30 cm, con el recuadro rojo dentro del gris.</li>\n" +
            "      <li>No hace falta trípode: sujeta el celular con las dos manos y apoya los codos en la mesa. Los temblores se descartan solos y, si te mueves, el barrido espera a que vuelvas a la postura del inicio.</li>\n" +
            "      <li>Evita reflejos y luces que den sobre la pantalla.</li>\n" +
            "      <li>En el PC, Esc o un clic sobre el patrón cancelan la calibración.</li>\n" +
            "    </ol>\n" +
            "  </div>\n" +
            "</div>\n" +
            "<canvas id='c' style='display:none'></canvas>\n" +
            "<script>" + APP_JS + "</script>\n" +
            "</body></html>";
    }
}
