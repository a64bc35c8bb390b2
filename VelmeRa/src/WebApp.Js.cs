/*
 * Holds, as a C# string constant, the browser script that turns a phone camera into a light meter
 * for monitor calibration. Once the camera is on, a preview loop reads the central 16 % patch of
 * each frame, converts it to linear light with the sRGB table and scales it by the white-sheet
 * gains, while motion-sensor readings mark frames taken during a jolt or with the phone tilted. A
 * calibration run opens a session on the PC and fixes exposure and white balance on full white. It
 * then checks that a dimmed ramp really darkens the screen and runs up to five gray sweeps, each
 * sent to build_lut, before calling finish; a failure after the session opens calls abort. The
 * shared flags calibrando, enBarrido and cancelarPedido let the preview loop, the buttons and the
 * sweep coordinate.
 */
using System;

namespace VelmeRa
{
    // JavaScript de la página de calibración: tokens, latido, hoja blanca, exposición/WB, prueba de
    // efecto, barrido con vigilancia de movimiento, distancia y enfoque. Html lo incrusta en su <script>.
    internal static partial class WebApp
    {
        /// <summary>
        /// The constant is a verbatim string, so any double quote inside it would have to be
        /// doubled; the script uses only single-quoted strings and no backslash escapes. Every
        /// request goes through api(), which drops a leading slash and appends the token, so
        /// '/api/ping' becomes 'api/ping?t=' plus the token, resolved relative to the page. A
        /// timeout or network failure waits 600 ms and retries, once by default. With n=9, a sweep
        /// runs W,0,1,W,2,3,W,4,5,W,6,7,8, and level L shows gray round(255·L/8), so L=3 shows 96.
        /// </summary>
        public const string Js = @"
const V=document.getElementById('v'), C=document.getElementById('c'), CX=C.getContext('2d',{willReadFrequently:true});
const S=document.getElementById('status'), G=document.getElementById('guidance');
const B_cam=document.getElementById('cam'), B_hoja=document.getElementById('hoja'), B_start=document.getElementById('start'), B_close=document.getElementById('closep'), B_reset=document.getElementById('reset');
function setStatus(t,color){S.textContent=t;S.style.color=color||'var(--cy)';}
function guia(t,color){G.textContent=t;G.style.color=color||'var(--mut)';}
function sleep(ms){return new Promise(r=>setTimeout(r,ms));}

// ---------- API ----------
// Token de sesión tomado de la URL de la página (/?t=...); se adjunta a cada llamada de la API,
// que el servidor exige para no aceptar peticiones de otros dispositivos de la red.
// Las rutas se piden relativas a la página: en la red local quedan en /api/..., y por el puente
// (página en puente.example/calib/) en /calib/api/...
const TK=new URLSearchParams(location.search).get('t')||'';
let tokenMalo=false;

async function api(p,reintentos,ms){
  if(reintentos===undefined) reintentos=1;
  ms=ms||8000;
  const u=(p.charAt(0)==='/'?p.substring(1):p)+(p.indexOf('?')<0?'?':'&')+'t='+encodeURIComponent(TK);
  for(let i=0;;i++){
    const ac=(typeof AbortController!=='undefined')?new AbortController():null;
    const to=setTimeout(()=>{ if(ac) ac.abort(); },ms);
    try{
      const r=await fetch(u,{cache:'no-store',signal:ac?ac.signal:undefined});
      clearTimeout(to);
      let j;
      try{ j=await r.json(); }catch(e){ j={ok:false,error:'http'+r.status}; }
      if(j && j.error==='token'){
        tokenMalo=true;
        setStatus(textoErrorApi('token'),'var(--err)');
        guia('');
      }
      return j||{ok:false,error:'http'+r.status};
    }catch(e){
      clearTimeout(to);
      if(i>=reintentos) return {ok:false,error:'red'};
      await sleep(600);
    }
  }
}
async function apiOk(p,reintentos,ms){
  const r=await api(p,reintentos,ms);
  if(!r||!r.ok){
    const code=(r&&r.error)||'desconocido';
    const e=new Error(textoErrorApi(code)); e.api=code; throw e;
  }
  return r;
}
function textoErrorApi(code){
  switch(code){
    case 'hdr': return 'El monitor tiene HDR activado y Windows ignora la corrección. En el PC, detén el servidor de colores, inícialo otra vez y acepta el aviso para que VelmeRa lo apague, o desactiva HDR en Configuración > Sistema > Pantalla.';
    case 'acm': return 'El monitor no tiene HDR, pero sí la gestión automática del color de Windows, y con ella Windows puede ignorar la corrección. En el PC, detén el servidor de colores, inícialo otra vez y acepta el aviso para que VelmeRa la apague, o desactiva «Administrar automáticamente el color de las aplicaciones» en Configuración > Sistema > Pantalla > Perfil de color.';
    case 'hdr_bloqueado': return 'VelmeRa intentó apagar el HDR del monitor y Windows no lo permitió. En el PC, desactívalo a mano en Configuración > Sistema > Pantalla > HDR y vuelve a intentarlo.';
    case 'acm_bloqueado': return 'VelmeRa intentó apagar la gestión automática del color y Windows no lo permitió. En el PC, desactiva a mano «Administrar automáticamente el color de las aplicaciones» en Configuración > Sistema > Pantalla > Perfil de color (o en Pantalla avanzada) y vuelve a intentarlo.';
    case 'sin_efecto': return 'Windows aceptó la corrección, pero la pantalla no cambió: algo entre Windows y el monitor la está ignorando. Puede ser la gestión automática del color o el HDR, los ajustes de color del panel de la tarjeta gráfica, un adaptador USB o DisplayLink, o el escritorio remoto. Se restauraron los colores anteriores.';
    case 'token': return 'Este enlace ya no es válido (VelmeRa se reinició). Vuelve a escanear el QR de la pestaña Colores del PC.';
    case 'red': return 'Sin conexión con el PC. Comprueba que el celular tenga internet (o siga en la misma Wi-Fi, si entraste por la red local) y que el servidor de colores siga iniciado en VelmeRa.';
    case 'cancelado': return 'Calibración cancelada en el PC (Esc o clic sobre el patrón). Se restauraron los colores anteriores.';
    case 'sin_sesion': return 'La calibración ya no estaba activa en el PC (se canceló por inactividad o se detuvo el servidor). Vuelve a pulsar Iniciar calibración.';
    case 'gamma': return 'Windows no permite cambiar los colores de este monitor (controlador de la tarjeta gráfica o conexión sin soporte de rampa gamma).';
    default: return 'El PC respondió con un error ('+code+').';
  }
}
// Deja constancia en el log de VelmeRa (sección COLORES). n: i=info, w=advertencia, e=error.
function logPc(m,n){ api('/api/log?n='+(n||'i')+'&m='+encodeURIComponent(String(m).slice(0,280)),0,5000); }

// Latido: mientras la página está abierta el PC sabe que el celular sigue ahí. Si deja de llegar
// (pestaña cerrada, pantalla bloqueada, Wi-Fi caída) el PC cancela la calibración y quita el patrón.
setInterval(()=>{ if(!tokenMalo && document.visibilityState==='visible') api('/api/ping',0,4000); },5000);

// La pantalla del celular no debe apagarse durante el barrido.
let wakeLock=null;
async function pedirWakeLock(){
  try{ if('wakeLock' in navigator && document.visibilityState==='visible') wakeLock=await navigator.wakeLock.request('screen'); }catch(e){}
}
document.addEventListener('visibilitychange',()=>{ if(document.visibilityState==='visible' && live) pedirWakeLock(); });

// ---------- Estado ----------
let track=null, live=false, calibrando=false, enBarrido=false, cancelarPedido=false, hist=[];
let camGain={r:1,g:1,b:1}, hojaOk=false; // camGain = corrección del sesgo del sensor (hoja blanca)
let capFocus=null; // rango de focusDistance (m) si el navegador lo expone (Chrome Android)

function caps(){ try{ return (track&&track.getCapabilities)?track.getCapabilities():{}; }catch(e){ return {}; } }
function ajustes(){ try{ return (track&&track.getSettings)?track.getSettings():{}; }catch(e){ return {}; } }
function tiene(lista,v){ return !!(lista && lista.indexOf && lista.indexOf(v)>=0); }
async function aplicar(c){ try{ await track.applyConstraints({advanced:[c]}); return true; }catch(e){ return false; } }

// Distancia cámara-pantalla en cm según el autoenfoque (focusDistance, en metros); null si no se soporta.
function distanciaCm(){
  if(!capFocus || !track) return null;
  const d=ajustes().focusDistance;
  return (typeof d==='number' && d>0.02) ? Math.round(d*100) : null;
}

// ---------- Pulso (sensores de movimiento) ----------
// La calibración se hace con el celular en la mano, sin trípode. El giroscopio (rotationRate) marca
// los cuadros tomados durante un tirón y la gravedad (acelerómetro con filtro paso bajo) dice cuánto
// se inclinó el celular respecto a la postura del inicio. Sin sensores (navegador sin soporte o
// celular sin giroscopio) se sigue solo con la imagen. Umbrales iniciales sin confirmar en campo; las
// unidades de rotationRate (°/s según la especificación) se registran en el log para comprobarlas.
const GIRO_MAX=20, INCL_MAX=5;
const mov={t0:0, conGiro:false, conGrav:false, pico:0, picoVivo:0, grav:null, ref:null};
function alMovimiento(e){
  const rr=e.rotationRate, ag=e.accelerationIncludingGravity;
  if(rr && (typeof rr.alpha==='number' || typeof rr.beta==='number' || typeof rr.gamma==='number')){
    const a=rr.alpha||0, b=rr.beta||0, g=rr.gamma||0, v=Math.sqrt(a*a+b*b+g*g);
    if(v>mov.pico) mov.pico=v;
    if(v>mov.picoVivo) mov.picoVivo=v;
    mov.conGiro=true;
  }
  if(ag && typeof ag.x==='number' && typeof ag.y==='number' && typeof ag.z==='number'){
    const k=0.15; // paso bajo: deja la gravedad y quita la vibración de la mano
    if(!mov.grav) mov.grav={x:ag.x,y:ag.y,z:ag.z};
    else{ mov.grav.x+=k*(ag.x-mov.grav.x); mov.grav.y+=k*(ag.y-mov.grav.y); mov.grav.z+=k*(ag.z-mov.grav.z); }
    mov.conGrav=true;
  }
}
// Se llama desde el clic de Encender cámara: en iPhone el permiso solo se puede pedir en un gesto.
function iniciarSensores(){
  if(mov.t0) return;
  mov.t0=performance.now();
  try{
    if(typeof DeviceMotionEvent==='undefined') return;
    const escuchar=()=>window.addEventListener('devicemotion',alMovimiento);
    if(typeof DeviceMotionEvent.requestPermission==='function')
      DeviceMotionEvent.requestPermission().then(p=>{ if(p==='granted') escuchar(); }).catch(()=>{});
    else escuchar();
  }catch(e){}
}
function textoSensores(){
  return mov.conGiro&&mov.conGrav?'giroscopio y acelerómetro':mov.conGiro?'solo giroscopio':mov.conGrav?'solo acelerómetro':'sin sensores de movimiento';
}
// Inclinación (grados) entre la gravedad actual y la de la postura de referencia; 0 sin referencia.
function inclinacion(){
  const a=mov.grav, b=mov.ref;
  if(!a || !b) return 0;
  const na=Math.sqrt(a.x*a.x+a.y*a.y+a.z*a.z), nb=Math.sqrt(b.x*b.x+b.y*b.y+b.z*b.z);
  if(na<1 || nb<1) return 0;
  const c=(a.x*b.x+a.y*b.y+a.z*b.z)/(na*nb);
  return Math.acos(Math.max(-1,Math.min(1,c)))*180/Math.PI;
}
function movFijarReferencia(){ mov.ref=mov.grav?{x:mov.grav.x,y:mov.grav.y,z:mov.grav.z}:null; }
// Pico de giro desde la lectura anterior e inclinación actual, para la medición cuadro a cuadro.
function movLeer(){ const g=mov.pico; mov.pico=0; return {giro:g, incl:inclinacion()}; }

// Indicador de pulso bajo los chips: pico de giro del último segundo y, durante la calibración, la
// inclinación respecto a la postura del inicio.
const histPulso=[]; let pulsoMovido=false;
function pintarPulso(){
  const P=document.getElementById('pulso');
  if(!mov.conGiro && !mov.conGrav){
    pulsoMovido=false;
    P.textContent=(mov.t0 && performance.now()-mov.t0>1500)?'Pulso: el celular no da sensores de movimiento; se controla solo con la imagen.':'';
    P.style.color='var(--mut)';
    return;
  }
  histPulso.push(mov.picoVivo); mov.picoVivo=0; if(histPulso.length>8) histPulso.shift();
  const inc=mov.ref?inclinacion():0;
  pulsoMovido=Math.max.apply(null,histPulso)>GIRO_MAX;
  if(pulsoMovido){ P.textContent='Pulso: te estás moviendo'; P.style.color='var(--warn)'; }
  else if(inc>INCL_MAX){ P.textContent='Pulso: inclinado '+Math.round(inc)+'° respecto al inicio'; P.style.color='var(--warn)'; }
  else{ P.textContent='Pulso: estable'+(mov.ref?' (inclinación '+inc.toFixed(1)+'°)':''); P.style.color='var(--ok)'; }
}

// ---------- Cámara ----------
async function encenderCamara(){
  if(!window.isSecureContext || !navigator.mediaDevices || !navigator.mediaDevices.getUserMedia){
    setStatus('Este navegador no permite usar la cámara en esta página. Ábrela en Chrome (Android) o Safari (iPhone) y acepta el aviso del certificado.','var(--err)');
    return;
  }
  iniciarSensores();
  B_cam.disabled=true;
  try{
    const stream=await navigator.mediaDevices.getUserMedia({audio:false,video:{facingMode:{ideal:'environment'},width:{ideal:1280},height:{ideal:720}}});
    track=stream.getVideoTracks()[0];
    const k=caps();
    // Enfoque continuo durante la vista previa (para poder enfocar acercando/alejando).
    if(tiene(k.focusMode,'continuous')) await aplicar({focusMode:'continuous'});
    if(k.focusDistance) capFocus=k.focusDistance;
    V.srcObject=stream; await V.play();
    const r=await api('/api/show_pattern?v=170'); // gris uniforme a pantalla completa
    if(!r.ok && !tokenMalo) setStatus(textoErrorApi(r.error),'var(--warn)');
    pedirWakeLock();
    const expManual=tiene(k.exposureMode,'manual'), wbManual=tiene(k.whiteBalanceMode,'manual');
    logPc('Cámara encendida: exposición manual '+(expManual?(k.exposureTime?'sí':'sí (sin tiempo)'):'NO')+
          ', balance de blancos manual '+(wbManual?'sí':'no')+', distancia de enfoque '+(capFocus?'sí':'no')+
          ', '+textoSensores()+' | '+navigator.userAgent.slice(0,100), expManual?'i':'w');
    live=true; bucleVivo();
    B_close.disabled=false; B_hoja.disabled=false;
    if(!expManual){
      setStatus('Este navegador no deja fijar la exposición de la cámara (pasa en iPhone/Safari). Sin eso la medición no es fiable: usa un celular Android con Chrome.','var(--err)');
      B_start.disabled=true;
    }else{
      if(!tokenMalo && r.ok) setStatus('Cámara activa. Apunta al centro del monitor.');
      B_start.disabled=false;
    }
  }catch(e){
    B_cam.disabled=false;
    setStatus('No se pudo abrir la cámara: '+(e&&e.message?e.message:e)+'. Acepta el aviso del certificado y da permiso de cámara.','var(--err)');
    logPc('No se pudo abrir la cámara: '+(e&&e.name?e.name+' ':'')+(e&&e.message?e.message:e),'w');
  }
}

// ---------- Medición ----------
// sRGB (0-255) a luz lineal (0-1): hay que linealizar ANTES de promediar.
const S2L=new Float32Array(256);
for(let i=0;i<256;i++){ const v=i/255; S2L[i]=v<=0.04045?v/12.92:Math.pow((v+0.055)/1.055,2.4); }

// Media del recuadro (codificada y lineal), fracción de píxeles recortados y uniformidad espacial:
// desviación de las medias de 8x8 bloques, que ignora el ruido del sensor y detecta bordes o reflejos.
function meanRegion(w,h){
  const d=CX.getImageData(0,0,w,h).data;
  let r=0,g=0,b=0,lr=0,lg=0,lb=0,rec=0;
  const NB=8, bs=new Float64Array(NB*NB), bn=new Float64Array(NB*NB);
  for(let y=0;y<h;y++){
    const by=Math.min(NB-1,Math.floor(y*NB/h));
    for(let x=0;x<w;x++){
      const i=(y*w+x)*4, R=d[i], Gc=d[i+1], Bc=d[i+2];
      r+=R; g+=Gc; b+=Bc; lr+=S2L[R]; lg+=S2L[Gc]; lb+=S2L[Bc];
      if(R>=250||Gc>=250||Bc>=250) rec++;
      const k=by*NB+Math.min(NB-1,Math.floor(x*NB/w));
      bs[k]+=(R+Gc+Bc)/3; bn[k]++;
    }
  }
  const n=w*h; let s=0,s2=0,m=0;
  for(let k=0;k<NB*NB;k++){ if(bn[k]>0){ const v=bs[k]/bn[k]; s+=v; s2+=v*v; m++; } }
  const mu=s/Math.max(m,1);
  const o={r:r/n,g:g/n,b:b/n,lr:lr/n,lg:lg/n,lb:lb/n,rec:rec/n,stdBloques:Math.sqrt(Math.max(s2/Math.max(m,1)-mu*mu,0))};
  o.brillo=(o.r+o.g+o.b)/3; o.maxCh=Math.max(o.r,o.g,o.b);
  return o;
}
// Mide solo el recuadro rojo (42%-58% del cuadro) a resolución completa y aplica camGain.
function medirCentro(){
  const vw=V.videoWidth||1280, vh=V.videoHeight||720;
  const sx=Math.floor(vw*0.42), sy=Math.floor(vh*0.42), sw=Math.max(8,Math.floor(vw*0.16)), sh=Math.max(8,Math.floor(vh*0.16));
  if(C.width!==sw||C.height!==sh){ C.width=sw; C.height=sh; }
  CX.drawImage(V,sx,sy,sw,sh,0,0,sw,sh);
  const m=meanRegion(sw,sh);
  m.lr*=camGain.r; m.lg*=camGain.g; m.lb*=camGain.b;
  return m;
}
// El recuadro ve un borde, un reflejo o el fondo. umbralRef = brillo de referencia (el blanco).
function malEncuadre(m,umbralRef){ return m.stdBloques>Math.max(6,0.08*(umbralRef||m.brillo)); }
function saturado(m){ return m.rec>0.01 || m.maxCh>245; }
function pintarChips(c){
  document.getElementById('cr').textContent=Math.round(c.r);
  document.getElementById('cg').textContent=Math.round(c.g);
  document.getElementById('cb').textContent=Math.round(c.b);
}
function desv(a){ if(a.length<2)return 99; const m=a.reduce((x,y)=>x+y,0)/a.length; return Math.sqrt(a.reduce((s,v)=>s+(v-m)*(v-m),0)/a.length); }

// Promedia varios cuadros (mínimo minCuadros) para una medición estable.
async function medidaEstable(ms,minCuadros){
  minCuadros=minCuadros||3;
  const t0=performance.now();
  const a={r:0,g:0,b:0,lr:0,lg:0,lb:0,stdBloques:0,rec:0}; let k=0;
  while(k<minCuadros || performance.now()-t0<ms){
    const c=medirCentro();
    a.r+=c.r;a.g+=c.g;a.b+=c.b; a.lr+=c.lr;a.lg+=c.lg;a.lb+=c.lb; a.stdBloques+=c.stdBloques;
    a.rec=Math.max(a.rec,c.rec); k++;
    pintarChips({r:a.r/k,g:a.g/k,b:a.b/k});
    await sleep(33);
  }
  const o={r:a.r/k,g:a.g/k,b:a.b/k,lr:a.lr/k,lg:a.lg/k,lb:a.lb/k,stdBloques:a.stdBloques/k,rec:a.rec};
  o.brillo=(o.r+o.g+o.b)/3; o.maxCh=Math.max(o.r,o.g,o.b);
  return o;
}

function mediana(a){
  const s=a.slice().sort((x,y)=>x-y), k=s.length>>1;
  return s.length===0?0:(s.length%2?s[k]:(s[k-1]+s[k])/2);
}
// Mide el patrón que está en pantalla con el celular en la mano. Cada cuadro se acepta o se descarta:
// giro por encima de GIRO_MAX (tirón), inclinación de más de INCL_MAX respecto a la postura del
// inicio, mal encuadre o saturación. Con al menos minBuenos cuadros buenos y la ventana cumplida
// devuelve la MEDIANA por canal de los buenos (un cuadro raro no la mueve), su error típico relativo
// (1,2533·1,4826·MAD/√n, el de la mediana de una normal estimado de forma robusta) y su instante medio;
// si en maxMs no los junta, ok:false con el motivo que más descartó. Mientras espera, guía en vivo.
// Un cuadro idéntico al anterior es el mismo fotograma leído dos veces (el bucle va más rápido que la
// cámara, sobre todo con exposiciones largas): no cuenta, porque haría pasar por independientes dos
// lecturas iguales y el error típico saldría más pequeño de lo que es. Un cuadro plano (todo el
// recuadro igual, como el negro recortado a 0 de un OLED a oscuras) no se distingue por su valor y
// sí cuenta: si la cámara se congelara justo ahí, lo detecta el gris siguiente.
async function medirPatron(o){
  const ventana=o.ventana||700, minBuenos=o.minBuenos||8, maxMs=o.maxMs||6000, est=o.est;
  const t0=performance.now(), buenos=[], desc={giro:0,incl:0,encuadre:0,sat:0};
  let tGuia=0, ant=null;
  movLeer(); // el pico de giro empieza a contar ahora
  for(;;){
    if(cancelarPedido) throw errorMedicion('cancelado',0,'Calibración cancelada.');
    const c=medirCentro(), t=performance.now();
    if(ant && c.stdBloques>0.01 && c.lr===ant.lr && c.lg===ant.lg && c.lb===ant.lb){
      if((buenos.length>=minBuenos && t-t0>=ventana) || t-t0>=maxMs) break;
      await sleep(8);
      continue;
    }
    ant=c;
    const mv=movLeer();
    let motivo='';
    if(mv.giro>GIRO_MAX) motivo='giro';
    else if(mv.incl>INCL_MAX) motivo='incl';
    else if(malEncuadre(c,o.ref)) motivo='encuadre';
    else if(saturado(c)) motivo='sat';
    if(motivo) desc[motivo]++; else{ c.t=t; buenos.push(c); }
    if(est){
      est.total++; if(motivo) est[motivo]++;
      if(mov.conGiro){ est.sumGiro+=mv.giro; est.nGiro++; if(mv.giro>est.maxGiro) est.maxGiro=mv.giro; }
      if(mv.incl>est.maxIncl) est.maxIncl=mv.incl;
    }
    pintarChips(c);
    if(o.etiqueta && t-tGuia>=250){ tGuia=t; guia(textoEspera(motivo,mv,o.etiqueta),motivo?'var(--warn)':'var(--cy)'); }
    if(buenos.length>=minBuenos && t-t0>=ventana) break;
    if(t-t0>=maxMs) break;
    await sleep(33);
  }
  if(buenos.length<minBuenos){
    const nMov=desc.giro+desc.incl, distintos=buenos.length+nMov+desc.encuadre+desc.sat;
    const motivo=distintos<3?'camara':(nMov>=desc.encuadre && nMov>=desc.sat)?'movimiento':(desc.encuadre>=desc.sat?'encuadre':'sat');
    return {ok:false,motivo:motivo,buenos:buenos.length,desc:desc};
  }
  const f=k=>mediana(buenos.map(c=>c[k]));
  const m={ok:true,r:f('r'),g:f('g'),b:f('b'),lr:f('lr'),lg:f('lg'),lb:f('lb'),stdBloques:f('stdBloques'),rec:f('rec'),
           t:buenos.reduce((s,c)=>s+c.t,0)/buenos.length,buenos:buenos.length,desc:desc};
  const se=(k,med)=>1.2533*1.4826*mediana(buenos.map(c=>Math.abs(c[k]-med)))/Math.sqrt(buenos.length)/Math.max(med,1e-6);
  m.sr=se('lr',m.lr); m.sg=se('lg',m.lg); m.sb=se('lb',m.lb);
  m.brillo=(m.r+m.g+m.b)/3; m.maxCh=Math.max(m.r,m.g,m.b);
  return m;
}
function textoEspera(motivo,mv,etiqueta){
  if(motivo==='giro') return 'Quieto un momento... (midiendo '+etiqueta+')';
  if(motivo==='incl') return 'Vuelve a la posición del inicio: estás inclinado '+Math.round(mv.incl)+'° respecto al principio.';
  if(motivo==='encuadre') return 'Vuelve a centrar el recuadro rojo en el monitor.';
  if(motivo==='sat') return 'La cámara se satura: no acerques el celular al monitor.';
  return 'Midiendo '+etiqueta+'... mantén el celular quieto.';
}

// ---------- Vista previa ----------
// Los chips R/G/B se actualizan siempre para que se vea que la cámara sigue midiendo; el texto de
// guía se congela durante la calibración porque el proceso muestra sus propios mensajes.
async function bucleVivo(){
  while(live){
    const c=medirCentro();
    pintarChips(c);
    pintarPulso();
    if(!calibrando && !tokenMalo){
      const dCm=distanciaCm();
      const minCm=capFocus?Math.round((capFocus.min||0)*100):0;
      const cerca=Math.max(12,minCm+3), lejos=40;
      hist.push(c.brillo); if(hist.length>12) hist.shift();
      if(malEncuadre(c)) guia('Centra el celular: el recuadro rojo ve el borde de la pantalla, un reflejo o el fondo.','var(--warn)');
      else if(dCm!==null && dCm>lejos) guia('Lejos ('+dCm+' cm): acércate a unos '+cerca+'-'+lejos+' cm.','var(--warn)');
      else if(dCm!==null && dCm<cerca) guia('Muy cerca ('+dCm+' cm): aléjate a unos '+cerca+'-'+lejos+' cm.','var(--warn)');
      else if(saturado(c)) guia('Se ve saturado: baja un poco el brillo del monitor.','var(--warn)');
      else if(c.brillo<45) guia('Muy oscuro: sube el brillo del monitor o acércate un poco.','var(--warn)');
      else if(pulsoMovido) guia('Mantén el celular firme: sujétalo con las dos manos y apoya los codos.','var(--warn)');
      else if(desv(hist)>4) guia('Enfocando... mantén el celular firme.','var(--mut)');
      else guia('Listo'+(dCm!==null?' ('+dCm+' cm)':'')+'. Pulsa Iniciar calibración.','var(--ok)');
    }
    await sleep(120);
  }
}

// ---------- Exposición y balance de blancos ----------
// Fija la exposición para que el blanco del monitor quede en 180-225 sin recorte. Sin exposición fija
// la cámara compensa cada gris y la medición no sirve. Bisección logarítmica sobre exposureTime;
// si el navegador solo deja 'manual' sin tiempo, se fija la que eligió la automática sobre el blanco.
async function ajustarExposicion(){
  const k=caps();
  if(!tiene(k.exposureMode,'manual')) return {ok:false,motivo:'sin_manual'};
  if(!k.exposureTime){
    await aplicar({exposureMode:'continuous'}); await sleep(1200);
    await aplicar({exposureMode:'manual'}); await sleep(300);
    const m=await medidaEstable(300,3);
    if(saturado(m)) return {ok:false,motivo:'saturado'};
    if(m.maxCh<60) return {ok:false,motivo:'oscuro'};
    return {ok:true};
  }
  let lo=Math.max(k.exposureTime.min||0,1e-4), hi=Math.max(k.exposureTime.max||lo,lo);
  let et=ajustes().exposureTime;
  if(!(et>0)) et=Math.sqrt(lo*hi);
  et=Math.min(hi,Math.max(lo,et));
  let mejor=null, ultimoSat=false;
  for(let i=0;i<12;i++){
    if(!(await aplicar({exposureMode:'manual',exposureTime:et}))) return {ok:false,motivo:'sin_manual'};
    await sleep(250);
    const m=await medidaEstable(200,3);
    const sat=m.rec>=0.005 || m.maxCh>225;
    if(!sat && m.maxCh>=180) return {ok:true};
    if(m.rec<0.005 && m.maxCh>=100 && m.maxCh<=240 && (!mejor || Math.abs(m.maxCh-200)<Math.abs(mejor.v-200))) mejor={et:et,v:m.maxCh};
    ultimoSat=sat;
    if(sat) hi=et; else lo=et;
    if(hi/lo<1.02) break;
    et=Math.sqrt(lo*hi);
  }
  if(mejor){ await aplicar({exposureMode:'manual',exposureTime:mejor.et}); await sleep(250); return {ok:true,relajado:true}; }
  return {ok:false,motivo:ultimoSat?'saturado':'oscuro'};
}
async function bloquearWB(){
  if(!tiene(caps().whiteBalanceMode,'manual')) return false;
  return await aplicar({whiteBalanceMode:'manual'});
}
async function liberarCamara(){
  const k=caps();
  if(tiene(k.exposureMode,'continuous')) await aplicar({exposureMode:'continuous'});
  // Con la hoja, el balance de blancos se queda fijo: es la referencia de las próximas calibraciones.
  if(!hojaOk && tiene(k.whiteBalanceMode,'continuous')) await aplicar({whiteBalanceMode:'continuous'});
}
function textoExposicion(motivo){
  if(motivo==='saturado') return 'La cámara se satura incluso con la exposición mínima: baja el BRILLO del monitor o aleja un poco el celular.';
  if(motivo==='oscuro') return 'La cámara ve el monitor muy oscuro incluso con la exposición máxima: sube el brillo del monitor o acerca el celular.';
  return 'Este navegador no deja fijar la exposición de la cámara: usa un celular Android con Chrome.';
}

// ---------- Calibración del sensor con HOJA BLANCA ----------
// Con la luz de día de referencia, el balance de blancos se fija sobre la hoja y las ganancias que
// la dejan neutra se aplican a todas las mediciones: así se corrige también el punto blanco.
// Sin hoja la cámara se adapta al blanco del propio monitor y solo se corrige el balance de grises.
async function calibrarCamaraHoja(){
  if(!track){ setStatus('Enciende la cámara primero.','var(--warn)'); return; }
  calibrando=true; bloquearUI(true);
  try{
    await api('/api/close'); // sin patrón, para que el monitor no tiña la hoja
    camGain={r:1,g:1,b:1}; hojaOk=false;
    const k=caps();
    if(tiene(k.whiteBalanceMode,'continuous')) await aplicar({whiteBalanceMode:'continuous'});
    if(tiene(k.exposureMode,'continuous')) await aplicar({exposureMode:'continuous'});
    guia('Apunta a una HOJA BLANCA con buena luz de día (sin sombras). Llena el recuadro y mantén firme.','var(--cy)');
    let ok=false;
    for(let i=0;i<60;i++){
      const c=medirCentro();
      if(!malEncuadre(c) && c.brillo>60 && !saturado(c)){ ok=true; break; }
      await sleep(150);
    }
    if(!ok){ setStatus('No se logró ver la hoja de forma uniforme. Reintenta con más luz, sin sombras y llenando el recuadro rojo.','var(--warn)'); return; }
    guia('Fijando balance de blancos y exposición...','var(--cy)');
    await sleep(1000); // que el balance automático termine de adaptarse a la hoja
    const wb=await bloquearWB();
    if(!wb){ setStatus('Este navegador no deja fijar el balance de blancos: la referencia de la hoja no serviría. Calibra sin hoja (solo balance de grises).','var(--warn)'); return; }
    await ajustarExposicion();
    setStatus('Midiendo la hoja...');
    const m=await medidaEstable(1500,10);
    if(saturado(m)){ setStatus('Hoja saturada: menos luz directa sobre la hoja, y reintenta.','var(--warn)'); return; }
    if(m.brillo<45){ setStatus('Hoja muy oscura: más luz, y reintenta.','var(--warn)'); return; }
    const mean=(m.lr+m.lg+m.lb)/3;
    const g={r:mean/Math.max(m.lr,1e-5), g:mean/Math.max(m.lg,1e-5), b:mean/Math.max(m.lb,1e-5)};
    if(Math.max(g.r,g.g,g.b)>1.5 || Math.min(g.r,g.g,g.b)<0.66){
      setStatus('La hoja no se ve blanca (luz muy cálida o de color). Usa luz de día indirecta y reintenta.','var(--warn)');
      return;
    }
    camGain=g; hojaOk=true;
    B_hoja.textContent='Cámara calibrada con hoja (rehacer)';
    setStatus('Cámara calibrada con la hoja (R '+g.r.toFixed(2)+', G '+g.g.toFixed(2)+', B '+g.b.toFixed(2)+'). Vuelve a apuntar al monitor y pulsa Iniciar calibración.','var(--ok)');
    logPc('Cámara calibrada con hoja blanca: R '+g.r.toFixed(3)+' G '+g.g.toFixed(3)+' B '+g.b.toFixed(3));
    guia('');
  }catch(e){
    setStatus('Error: '+(e&&e.message?e.message:e),'var(--err)');
  }finally{
    if(!hojaOk) await liberarCamara();
    else if(tiene(caps().exposureMode,'continuous')) await aplicar({exposureMode:'continuous'});
    try{ await api('/api/show_pattern?v=170'); }catch(e){}
    calibrando=false; bloquearUI(false);
  }
}

// ---------- Calibración del monitor (barrido de grises + LUT en el PC) ----------
function errorMedicion(tipo,nivel,texto){ const e=new Error(texto); e.tipo=tipo; e.nivel=nivel; return e; }

function textoFallo(motivo,v){
  const que=v===255?'el blanco':'el gris '+v;
  if(motivo==='encuadre') return 'Se perdió el encuadre en '+que+' (el recuadro rojo ve el borde de la pantalla, un reflejo o el fondo). Céntralo y vuelve a intentarlo.';
  if(motivo==='sat') return 'La cámara se saturó en '+que+' (cambió la luz o el celular se acercó). Vuelve a intentarlo sin acercarlo.';
  if(motivo==='camara') return 'La cámara del celular dejó de enviar imagen al medir '+que+'. Vuelve a intentarlo; si se repite, cierra las otras apps que usen la cámara.';
  return 'No se pudo medir '+que+': el celular se movió demasiado (temblor fuerte o inclinado respecto al inicio). Sujétalo con las dos manos, apoya los codos y vuelve a intentarlo.';
}
// Mide un nivel esperando al pulso: hasta 6 s por intento y un segundo intento, con el patrón
// reenviado, antes de dar la calibración por fallida.
async function medirNivel(v,etiqueta,refBrillo,est){
  let m=null;
  for(let intento=1;intento<=2;intento++){
    if(intento>1){ await apiOk('/api/show_pattern?v='+v,1,8000); await sleep(300); }
    m=await medirPatron({ref:refBrillo,est:est,etiqueta:etiqueta});
    if(m.ok) return m;
  }
  throw errorMedicion(m.motivo,v,textoFallo(m.motivo,v));
}

// Blanco de control interpolado por canal en el instante t, entre los blancos de antes y de después.
function blancoEn(bl,t){
  if(t<=bl[0].t) return bl[0];
  for(let i=1;i<bl.length;i++){
    if(t<=bl[i].t){
      const a=bl[i-1], b=bl[i], u=(t-a.t)/Math.max(b.t-a.t,1);
      return {lr:a.lr+u*(b.lr-a.lr), lg:a.lg+u*(b.lg-a.lg), lb:a.lb+u*(b.lb-a.lb)};
    }
  }
  return bl[bl.length-1];
}

function nuevaEstadistica(){ return {total:0,giro:0,incl:0,encuadre:0,sat:0,sumGiro:0,nGiro:0,maxGiro:0,maxIncl:0}; }
// Resumen de una pasada para el log del PC (logPc recorta a 280 caracteres).
function textoEst(e,b){
  const d=e.giro+e.incl+e.encuadre+e.sat;
  return 'descartados '+d+'/'+e.total+' cuadros (giro '+e.giro+', inclinación '+e.incl+', encuadre '+e.encuadre+', saturación '+e.sat+')'+
    (mov.conGiro?', giro medio '+(e.sumGiro/Math.max(e.nGiro,1)).toFixed(1)+' máx '+e.maxGiro.toFixed(1):'')+
    (mov.conGrav?', inclinación máx '+e.maxIncl.toFixed(1)+'°':'')+', '+textoSensores()+
    (b?', deriva del blanco '+(b.dBr*100).toFixed(1)+' % (canales '+(b.dCh*100).toFixed(1)+' %)':'');
}

// Un barrido con el blanco intercalado: W,0,1,W,2,3,W,4,5,W,6,7,8 (el último gris, 255, es también el
// blanco final). Dentro de una pasada la LUT no cambia y el blanco es siempre el mismo estímulo: lo que
// varíe es deriva lenta (la postura se va moviendo, el panel se calienta) y se corrige multiplicando
// cada gris por w0/w(t), con w(t) interpolado por canal entre los blancos vecinos. Si los blancos
// cambian más de un 6 % de brillo o un 2 % entre canales, la pasada se marca como movida. Al PC van
// también el error típico de cada gris, los blancos crudos con el suyo y los instantes (s desde el
// primer blanco): con eso el modelo pondera cada medida y separa la deriva del ruido.
async function barrido(n,iter,maxIter,refBrillo,est){
  const pasos=[];
  for(let L=0;L<n;L++){ if(L===0 || (L%2===0 && L<n-1)) pasos.push(-1); pasos.push(L); }
  const grises=[], blancos=[];
  for(let p=0;p<pasos.length;p++){
    if(cancelarPedido) throw errorMedicion('cancelado',0,'Calibración cancelada.');
    const L=pasos[p], v=L<0?255:Math.round(255*L/(n-1));
    const nombre=L<0?'blanco de control':'gris '+(L+1)+' de '+n+' ('+v+')';
    setStatus('Pasada '+iter+' de hasta '+maxIter+': '+nombre+'. Mantén el celular quieto.');
    await apiOk('/api/show_pattern?v='+v,1,8000);
    await sleep(p===0?700:450); // respuesta del panel y de la cámara
    const m=await medirNivel(v,'el '+nombre,refBrillo,est);
    if(L<0 || L===n-1) blancos.push(m);
    if(L>=0) grises[L]=m;
  }
  const w0=blancos[0], mr=[], mg=[], mb=[];
  for(let L=0;L<n;L++){
    const m=grises[L], w=blancoEn(blancos,m.t);
    mr.push(m.lr*w0.lr/Math.max(w.lr,1e-6));
    mg.push(m.lg*w0.lg/Math.max(w.lg,1e-6));
    mb.push(m.lb*w0.lb/Math.max(w.lb,1e-6));
  }
  const Y=w=>(w.lr+w.lg+w.lb)/3, y0=Math.max(Y(w0),1e-6);
  let dBr=0, dCh=0;
  for(let i=1;i<blancos.length;i++){
    const w=blancos[i], k=Math.max(Y(w)/y0,1e-6);
    dBr=Math.max(dBr,Math.abs(k-1));
    dCh=Math.max(dCh,Math.abs(w.lr/Math.max(w0.lr,1e-6)/k-1),Math.abs(w.lg/Math.max(w0.lg,1e-6)/k-1),Math.abs(w.lb/Math.max(w0.lb,1e-6)/k-1));
  }
  const t0=blancos[0].t, col=(a,k)=>a.map(x=>x[k]), seg=a=>a.map(x=>(x.t-t0)/1000);
  return {mr:mr,mg:mg,mb:mb,w0:w0,dBr:dBr,dCh:dCh,movida:dBr>0.06||dCh>0.02,
          sr:col(grises,'sr'),sg:col(grises,'sg'),sb:col(grises,'sb'),
          wr:col(blancos,'lr'),wg:col(blancos,'lg'),wb:col(blancos,'lb'),
          swr:col(blancos,'sr'),swg:col(blancos,'sg'),swb:col(blancos,'sb'),
          tw:seg(blancos),tg:seg(grises)};
}

function bloquearUI(on){
  B_cam.disabled=on||!!track;
  B_hoja.disabled=on||!track;
  B_close.disabled=on||!track;
  B_reset.disabled=on;
  if(!enBarrido) B_start.disabled=on||!track||!tiene(caps().exposureMode,'manual');
}

async function calibrar(){
  if(!track){ setStatus('Enciende la cámara primero.','var(--warn)'); return; }
  calibrando=true; cancelarPedido=false; bloquearUI(true);
  enBarrido=true; B_start.disabled=false; B_start.textContent='Cancelar calibración'; B_start.className='ghost';
  const n=9, maxIter=5, lista=(a,d)=>a.map(x=>x.toFixed(d)).join(',');
  let sesion=false, estActual=null;
  try{
    guia('Preparando la cámara...','var(--cy)');
    // La sesión va antes que la exposición: pone la rampa neutra y la exposición se ajusta sobre el
    // blanco que de verdad se va a medir (con una calibración anterior aplicada, el blanco sube al
    // quitarla y la cámara podía saturarse en el primer barrido).
    await apiOk('/api/begin',0,8000);
    sesion=true;
    setStatus('Ajustando la exposición sobre el blanco...');
    await apiOk('/api/show_pattern?v=255',1,8000);
    await sleep(900);
    const exp=await ajustarExposicion();
    if(!exp.ok) throw errorMedicion('exposicion',255,textoExposicion(exp.motivo));
    if(!hojaOk) await bloquearWB(); // con hoja ya está fijo sobre la hoja
    if(cancelarPedido) throw errorMedicion('cancelado',0,'Calibración cancelada.');
    setStatus('Midiendo el blanco de referencia...');
    const ref=await medirNivel(255,'el blanco de referencia',undefined,null);
    movFijarReferencia(); // postura del inicio: el barrido espera si el celular se inclina respecto a ella

    // Prueba de efecto: Windows puede aceptar la rampa y la pantalla no cambiar (gestión automática del
    // color no detectada, ajustes del controlador, adaptadores). Se baja el blanco de la rampa y se mide
    // si la pantalla baja de verdad; si no, calibrar no tendría ningún efecto.
    setStatus('Comprobando que Windows aplica la corrección...');
    const pr=await apiOk('/api/prueba_rampa?on=1',0,8000);
    if(pr.factor>0){
      await sleep(600);
      const mp=await medirNivel(255,'la prueba de corrección',undefined,null);
      await apiOk('/api/prueba_rampa?on=0',1,8000);
      const lin=m=>(m.lr+m.lg+m.lb)/3;
      const obs=1-lin(mp)/Math.max(lin(ref),1e-6), esp=1-Math.pow(pr.factor,2.2), umbral=Math.min(0.10,0.5*esp);
      logPc('Prueba de efecto: blanco de la rampa al '+Math.round(pr.factor*100)+' %, la pantalla bajó un '+(obs*100).toFixed(1)+' % (esperado ~'+Math.round(esp*100)+' %)',obs<umbral?'w':'i');
      if(obs<umbral){ const e=new Error(textoErrorApi('sin_efecto')); e.api='sin_efecto'; throw e; }
      await sleep(400);
    }else{
      logPc('Prueba de efecto omitida: Windows rechazó la rampa de prueba','w');
    }

    // Cada pasada mide con la corrección anterior aplicada y el PC (ModeloCalibracion) decide con
    // todas juntas si hace falta otra; cada pasada se normaliza por su propio blanco, así que da igual
    // que el celular no esté exactamente a la misma distancia que en la anterior.
    let ultimo=null, nota='';
    for(let iter=1; iter<=maxIter; iter++){
      guia('Mantén el celular quieto durante el barrido...','var(--cy)');
      let b=null;
      for(let rep=0; rep<2; rep++){
        estActual=nuevaEstadistica();
        const bi=await barrido(n,iter,maxIter,ref.brillo,estActual);
        logPc('Pasada '+iter+(rep?' repetida':'')+': '+textoEst(estActual,bi),bi.movida?'w':'i');
        estActual=null;
        const movimiento=x=>Math.max(x.dBr/0.06,x.dCh/0.02);
        if(!b || movimiento(bi)<movimiento(b)) b=bi; // si se repite, vale la pasada más quieta de las dos
        if(!bi.movida) break;
        if(rep===0){
          setStatus('Te moviste mucho durante la pasada (el blanco cambió un '+(Math.max(bi.dBr,bi.dCh)*100).toFixed(1)+' %). Se repite una vez: sujeta el celular con las dos manos y apoya los codos.','var(--warn)');
          await sleep(2500);
        }
      }
      setStatus('Calculando la corrección...');
      const r=await apiOk('/api/build_lut?n='+n+'&hoja='+(hojaOk?1:0)+
        '&r='+lista(b.mr,6)+'&g='+lista(b.mg,6)+'&b='+lista(b.mb,6)+
        '&sr='+lista(b.sr,5)+'&sg='+lista(b.sg,5)+'&sb='+lista(b.sb,5)+
        '&wr='+lista(b.wr,6)+'&wg='+lista(b.wg,6)+'&wb='+lista(b.wb,6)+
        '&swr='+lista(b.swr,5)+'&swg='+lista(b.swg,5)+'&swb='+lista(b.swb,5)+
        '&wt='+lista(b.tw,3)+'&gt='+lista(b.tg,3),0,10000);
      if(r.estado==='sin_sesion'){ const e=new Error(textoErrorApi('sin_sesion')); e.api='sin_sesion'; throw e; }
      if(r.estado==='datos_invalidos'){
        // Hasta la pasada 2 ninguna corrección quedó medida: guardar sería guardar la identidad como si
        // fuera una calibración, así que se para y se restauran los colores anteriores.
        if(iter<=2) throw errorMedicion(r.estado,0,(r.motivo||'Medición no válida.')+(iter>1?' Sin esta pasada no se puede comprobar la corrección, así que no se cambió nada.':'')+' Vuelve a intentarlo.');
        nota=' La pasada '+iter+' no se pudo usar ('+(r.motivo||r.estado)+').'; // al guardar queda la mejor medida
        if(ultimo) ultimo.motivo=''; // hablaba de la LUT que no llegó a medirse y que al guardar se descarta
        break;
      }
      // En la primera pasada solo hay la respuesta nativa: si Windows no acepta ninguna corrección no
      // hay nada que guardar, y se restauran los colores anteriores.
      if(r.estado==='rechazada' && iter===1) throw errorMedicion(r.estado,0,'Windows no aceptó ninguna corrección de color, ni siquiera recortada. No se cambió nada.');
      ultimo=r;
      if(!r.seguir) break; // el modelo dio la corrección por confirmada, o eligió la mejor medida
    }
    setStatus('Guardando la calibración...');
    const fin=await apiOk('/api/finish',0,15000);
    sesion=false;
    let t='Calibración terminada'+(hojaOk?' con referencia de hoja (grises y punto blanco).':' sin hoja (solo balance de grises; calibra la cámara con una hoja para corregir también el blanco).');
    if(ultimo && !ultimo.seguir && ultimo.mensaje) t+=' '+ultimo.mensaje;
    else if(ultimo && ultimo.dev>=0) t+=' Desviación medida en la última pasada: '+(ultimo.dev*100).toFixed(1)+' %.';
    if(ultimo && (ultimo.estado==='atenuada' || ultimo.estado==='rechazada') && ultimo.motivo) t+=' '+ultimo.motivo;
    if(fin.nota) t+=' Al guardar, '+fin.nota+'.';
    t+=fin.perfil?' Guardada en un perfil de color: se mantiene al reiniciar.':' Aplicada, pero no se pudo guardar el perfil de color: se perderá al reiniciar el PC.';
    t+=nota+' Pulsa Ver resultado para revisar el color.';
    setStatus(t,fin.perfil?'var(--ok)':'var(--warn)');
    guia('');
  }catch(e){
    if(sesion) await api('/api/abort',1,8000);
    if(estActual && estActual.total>0) logPc('Pasada interrumpida: '+textoEst(estActual,null),'w');
    let t=(e&&e.message)?e.message:String(e);
    if(e && e.tipo==='cancelado') t='Calibración cancelada. Se restauraron los colores anteriores.';
    setStatus(t,(e&&(e.tipo==='cancelado'||e.api==='cancelado'))?'var(--warn)':'var(--err)');
    guia('');
    if(!(e&&(e.tipo==='cancelado'||e.api==='cancelado'||e.api==='token'))) logPc('Calibración fallida: '+t,'w');
  }finally{
    mov.ref=null; // la inclinación solo se vigila durante la calibración
    await liberarCamara();
    try{ if(!tokenMalo) await api('/api/show_pattern?v=170',0,5000); }catch(e){}
    enBarrido=false; B_start.textContent='2) Iniciar calibración'; B_start.className='primary';
    calibrando=false; bloquearUI(false);
  }
}

B_cam.onclick=encenderCamara;
B_hoja.onclick=calibrarCamaraHoja;
B_start.onclick=()=>{
  if(enBarrido){ cancelarPedido=true; B_start.disabled=true; setStatus('Cancelando...','var(--warn)'); return; }
  calibrar();
};
B_close.onclick=async()=>{
  const r=await api('/api/close');
  if(r.ok) setStatus('Patrón cerrado. Revisa el color en el PC. Puedes volver a Iniciar calibración.');
  else if(!tokenMalo) setStatus(textoErrorApi(r.error),'var(--err)');
};
B_reset.onclick=async()=>{
  B_reset.disabled=true;
  try{
    const r=await api('/api/reset',1,15000);
    if(r.ok) setStatus('Colores restablecidos: rampa neutra y sin perfil de calibración de VelmeRa.','var(--ok)');
    else if(!tokenMalo) setStatus(textoErrorApi(r.error),'var(--err)');
  }finally{ B_reset.disabled=calibrando; }
};
";
    }
}
