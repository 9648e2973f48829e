using System;
using UnityEngine;

namespace LaudMod {
    /// <summary>
    /// Ajusta el volumen de un clip en bucle, de golpe y en el hilo de audio, en vez de con la
    /// rampa del juego. Cada bloque de audio va del volumen anterior al objetivo sin saltos.
    /// Nace en silencio.
    /// </summary>
    public class RampaVolumen : MonoBehaviour
    {
        /// <summary>
        /// Written from the main thread and read on the audio thread, hence volatile.
        /// </summary>
        [NonSerialized] public volatile float objetivo;

        volatile float actual;

        /// <summary>Para saber si ya se ha acabado de callar y la voz se puede parar.</summary>
        public float Actual => actual;

        /// <summary>
        /// Runs on the audio thread with interleaved samples. Example: 2048 floats in stereo are
        /// 1024 frames. Going from 0 to 0.5 adds 0.5/1024 per frame, and the last frame reaches 0.5
        /// exactly.
        /// </summary>
        void OnAudioFilterRead(float[] datos, int canales)
        {
            float termino = objetivo;

            // Guards against a zero channel count and an empty block.
            int frames = canales > 0 ? datos.Length / canales : 0;
            if (frames <= 0) return;

            float delta = (termino - actual) / frames;
            float volumen = actual;
            for (int i = 0; i < frames; i++)
            {
                volumen += delta;
                int ini = i * canales;
                for (int c = 0; c < canales; c++) datos[ini + c] *= volumen;
            }
            // The next block starts from this level, so consecutive blocks join without a step.
            actual = termino;
        }

        /// <summary>
        /// Crea una voz en bucle, hija de padre, copiando del modelo (si lo hay) el ajuste
        /// espacial y el grupo de mezcla, y le pone su rampa de volumen.
        /// </summary>
        public static AudioSource CrearVoz(GameObject padre, AudioSource modelo, string nombre, out RampaVolumen rampa)
        {
            var go = new GameObject(nombre);
            go.transform.SetParent(padre.transform, false);
            var f = go.AddComponent<AudioSource>();
            f.playOnAwake = false;
            f.loop = true;
            // Kept at 1; loudness is set only through the RampaVolumen.
            f.volume = 1f;

            if (modelo != null)
            {
                f.spatialBlend = modelo.spatialBlend;
                f.rolloffMode = modelo.rolloffMode;
                f.minDistance = modelo.minDistance;
                f.maxDistance = modelo.maxDistance;
                f.outputAudioMixerGroup = modelo.outputAudioMixerGroup;
            }

            rampa = go.AddComponent<RampaVolumen>();
            // Starts at 0, so a newly played clip stays silent until a target is given.
            rampa.objetivo = 0f;
            return f;
        }
    }

    /// <summary>
    /// La flauta: notas sostenidas mientras se mantiene la tecla, con seis voces en bucle que
    /// se cruzan al pasar de una nota a otra y un breve deslizamiento de tono entre ellas.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class FlautaItem : InstrumentoItem
    {
        public override Instrumento Datos => LaudPlugin.Flauta;

        const int numFuentes = 6;

        // Velocidades de subida, bajada, cruce y salida del volumen de las voces.
        const float subida = 12f, bajada = 7f, cruce = 16f, salida = 6f;

        // Al cambiar de nota el tono nuevo arranca un poco desplazado hacia la nota de antes
        // y llega al suyo en este tiempo, así que el cambio se oye deslizarse y no saltar.
        const float tiempoDeslizar = 0.06f;

        AudioSource[] fuentes;
        RampaVolumen[] rampas;
        int activa;
        readonly float[] vols = new float[numFuentes];
        int notaActual = -1;
        // Lo que está sonando ahora.
        int notaSonando = -1;
        // Tiempo transcurrido del deslizamiento de tono en curso.
        float deslizar = tiempoDeslizar;
        float tonoInicio = 1f;
        float octavaSonando = 1f;

        // Semitonos de cada nota, para el deslizamiento.
        static readonly int[] semitonos = { 0, 2, 4, 5, 7, 9, 11, 12, 14, 16 };

        bool PrepararFuentes()
        {
            // Rebuilt if the first voice was destroyed. Without an AudioSource on the item,
            // nothing plays.
            if (fuentes != null && fuentes[0] != null) return true;
            var modelo = GetComponent<AudioSource>();
            if (modelo == null) return false;

            fuentes = new AudioSource[numFuentes];
            rampas = new RampaVolumen[numFuentes];
            for (int i = 0; i < numFuentes; i++)
            {
                fuentes[i] = RampaVolumen.CrearVoz(gameObject, modelo, "voz " + i.ToString(), out rampas[i]);
            }
            return true;
        }

        /// <summary>
        /// La voz más silenciosa, sin contar la activa si aún suena, para no cortar a
        /// ninguna que esté de fondo.
        /// </summary>
        int FuenteLibre()
        {
            int libre = -1;
            float menos = float.MaxValue;
            for (int i = 0; i < numFuentes; i++)
            {
                // The active voice is skipped only while still audible. With six voices another
                // one is always found, so activa is only a last resort.
                if (i == activa && vols[i] > 0.001f) continue;
                if (vols[i] < menos)
                {
                    menos = vols[i];
                    libre = i;
                }
            }
            if (libre >= 0) return libre;
            return activa;
        }

        protected override void LeerTeclas(bool activo)
        {
            if (!PrepararFuentes()) return;

            var inst = Datos;
            int n = inst.Teclas.Length;

            if (activo)
            {
                for (int i = 0; i < n; i++)
                {
                    // If several keys go down in the same frame, the highest index wins.
                    if (inst.Teclas[i] != null && Input.GetKeyDown(inst.Teclas[i].Value))
                        notaActual = i;
                }
                // Mantenerla sin volver a pulsarla no relanza la nota. Al soltarla se
                // enlaza con la que siga pulsándose, o con ninguna.
                if (notaActual >= 0 && !Input.GetKey(inst.Teclas[notaActual].Value))
                {
                    notaActual = -1;
                    // Falls back to the highest-index key still held.
                    for (int i = n - 1; i >= 0; i--)
                        if (inst.Teclas[i] != null && Input.GetKey(inst.Teclas[i].Value)) { notaActual = i; break; }
                }
            }
            else
            {
                notaActual = -1;
            }

            // Fuera del modo tocar se mantiene la octava que sonaba.
            float octava = activo ? FactorOctava() : octavaSonando;

            bool toca = notaActual >= 0 && notaActual < inst.Clips.Length && inst.Clips[notaActual] != null;
            if (toca)
            {
                // Changing octave while holding a note also moves it to another voice.
                if (notaActual != notaSonando || octava != octavaSonando)
                {
                    int antes = notaSonando;
                    activa = FuenteLibre();
                    var voz = fuentes[activa];
                    // A voice still fading out with the same clip is reused without a restart, so
                    // the note carries on at its current level.
                    if (voz.clip != inst.Clips[notaActual] || !voz.isPlaying)
                    {
                        voz.Stop(); voz.clip = inst.Clips[notaActual]; voz.loop = true;
                        // A restarted voice begins in silence on both sides: the main-thread level
                        // and the ramp target.
                        vols[activa] = 0f;
                        rampas[activa].objetivo = 0f;
                        voz.Play();
                    }
                    // Si venía de otra nota, la nueva arranca desplazada la mitad del
                    // intervalo hacia la anterior (como mucho semitono y medio) y se desliza
                    // hasta su tono; si no, entra directamente en su tono.
                    if (antes >= 0 && antes < semitonos.Length && notaActual < semitonos.Length)
                    {
                        // Example: going from index 4 (7 semitones) to index 0 gives 3.5, clamped
                        // to 1.5, so the note starts at 2^(1.5/12) ≈ 1.09 and glides down. Going
                        // from index 1 to 2 gives -1, so it starts at ≈ 0.944.
                        float desvio = Mathf.Clamp((semitonos[antes] - semitonos[notaActual]) * 0.5f,
                                                   -1.5f, 1.5f);
                        tonoInicio = Mathf.Pow(2f, desvio / 12f);
                        deslizar = 0f;
                    }
                    else
                    {
                        tonoInicio = 1f;
                        deslizar = tiempoDeslizar;
                    }
                    octavaSonando = octava;
                    voz.pitch = tonoInicio * octavaSonando;
                    notaSonando = notaActual;
                }
            }

            // Cleared on release so that pressing the same note again starts it anew.
            if (!toca) notaSonando = -1;

            // Only the active voice glides; the others keep the pitch they had while fading.
            if (deslizar < tiempoDeslizar)
            {
                deslizar += Time.deltaTime;
                float t = Mathf.Clamp01(deslizar / tiempoDeslizar);
                t = t * t * (3f - 2f * t);
                fuentes[activa].pitch = Mathf.Lerp(tonoInicio, 1f, t) * octavaSonando;
            }
            else
            {
                fuentes[activa].pitch = octavaSonando;
            }

            // El volumen del instrumento también escala la velocidad de las rampas.
            float volumenInst = Mathf.Max(inst.Volumen.Value, 0.01f);

            // Si otra voz sigue sonando, la nueva entra con la velocidad de cruce.
            bool haySonando = false;
            for (int i = 0; i < numFuentes; i++) if (i != activa && vols[i] > 0.001f) haySonando = true;

            for (int i = 0; i < numFuentes; i++)
            {
                bool esActiva = i == activa;
                // Only the active voice aims for the instrument volume while a note plays; all
                // others fade to 0.
                float objetivo = (esActiva && toca) ? inst.Volumen.Value : 0f;
                float tasa;
                if (objetivo > vols[i])
                    tasa = haySonando ? cruce : subida;
                else
                    tasa = esActiva ? bajada : salida;
                vols[i] = Mathf.MoveTowards(vols[i], objetivo, Time.deltaTime * tasa * volumenInst);
                rampas[i].objetivo = vols[i];
                // Las que ya se han callado del todo se paran.
                if (vols[i] <= 0.0001f && objetivo <= 0f && rampas[i].Actual <= 0.0001f && fuentes[i].isPlaying)
                {
                    fuentes[i].Stop();
                    fuentes[i].pitch = 1f;
                }
            }
        }
    }

    /// <summary>
    /// El violín, que suena igual que la flauta pero además mueve el arco según se toca
    /// y según la rapidez entre notas.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class ViolinItem : FlautaItem
    {
        public override Instrumento Datos => LaudPlugin.Violin;

        // El arco va y viene a lo largo de su eje más largo; cada nota nueva invierte el sentido.
        Transform arco;
        bool buscadoArco;
        Vector3 arcoPos0;                // su posición de serie, la de soltado
        Vector3 arcoEje;               // por donde recorre, ya en espacio del padre
        float arcoMedio;
        float arcoSitio;      // de -1 a 1
        float sentido = 1f;        // hacia cuál se echa ahora: 1 o -1
        float rapidez = 0.5f;
        /// <summary>
        /// Starts far in the past so the first note's interval is long and its speed clamps to the
        /// slowest value, 0.35.
        /// </summary>
        float ultimaNota = -10f;

        protected override void LeerTeclas(bool activo)
        {
            // El sonido lo lleva la flauta; aquí solo se mueve el arco.
            base.LeerTeclas(activo);

            // The child is looked up only once. If it is missing, the bow is never searched for
            // again and only the flute sound runs.
            if (!buscadoArco)
            {
                // Se busca una sola vez el hijo "arco".
                buscadoArco = true;
                arco = transform.Find("arco");
                if (arco != null)
                {
                    // Su eje más largo es por donde se mueve
                    var mf = arco.GetComponent<MeshFilter>();
                    // Without a mesh, equal extents of 0.3 pick the X axis; ties favour X, then Y.
                    Vector3 e = (mf != null && mf.sharedMesh != null) ? mf.sharedMesh.bounds.extents : Vector3.one * 0.3f;
                    Vector3 localEje = (e.x >= e.y && e.x >= e.z) ? Vector3.right :
                                       (e.y >= e.z ? Vector3.up : Vector3.forward);

                    // Cuánto se echa hacia cada lado
                    float ancho = Mathf.Max(e.x, Mathf.Max(e.y, e.z));
                    arcoPos0 = arco.localPosition;
                    arcoEje = arco.localRotation * Vector3.Scale(localEje, arco.localScale);
                    // The swing is 60% of the longest half-extent: 0.5 gives ±0.3 around the rest
                    // position.
                    arcoMedio = ancho * 0.6f;
                }
                Debug.Log("VIOLIN: arco encontrado " + (arco != null) +
                          ", recorrido " + arcoMedio.ToString("F3"));
            }
            if (arco == null) return;

            var inst = Datos;
            bool sonando = false, nuevaNota = false;
            if (activo)
            {
                for (int i = 0; i < inst.Teclas.Length; i++)
                {
                    if (inst.Teclas[i] == null) continue;
                    if (Input.GetKeyDown(inst.Teclas[i].Value)) nuevaNota = true;
                    if (Input.GetKey(inst.Teclas[i].Value)) sonando = true;
                }
            }

            // Cada pulsación de nota nueva invierte el sentido, y la rapidez de arranque es
            // lo que tarde en repetirse: un trino mueve el arco deprisa y una nota suelta
            // más despacio.
            if (nuevaNota)
            {
                float intervalo = Time.time - ultimaNota;
                ultimaNota = Time.time;
                sentido = -sentido;
                // Example: notes 0.2 s apart give 4.5, clamped to 3. Notes 1 s apart give 0.9.
                // Anything over about 2.6 s gives 0.35.
                rapidez = Mathf.Clamp(0.9f / Mathf.Max(intervalo, 0.05f), 0.35f, 3f);
            }

            // In play mode with no key held, the bow stays where it is. It returns to centre only
            // outside play mode.
            if (sonando)
            {
                // Al llegar a un extremo el arco se da la vuelta.
                arcoSitio += sentido * rapidez * 2f * Time.deltaTime;
                if (arcoSitio > 1f) { arcoSitio = 1f; sentido = -1f; }
                if (arcoSitio < -1f) { arcoSitio = -1f; sentido = 1f; }
                // Y con el tiempo se va frenando hasta un vaivén lento, para no dejarlo
                // rematado si se mantiene una nota muy larga.
                rapidez = Mathf.MoveTowards(rapidez, 0.35f, Time.deltaTime * 0.8f);
            }
            else if (!activo)
            {
                // Fuera del modo tocar el arco vuelve al centro.
                arcoSitio = Mathf.MoveTowards(arcoSitio, 0f, Time.deltaTime * 2f);
            }

            // arcoEje is normalised, so only its direction counts; the distance comes from
            // arcoSitio * arcoMedio.
            arco.localPosition = arcoPos0 + arcoEje.normalized * (arcoSitio * arcoMedio);
        }
    }
}
