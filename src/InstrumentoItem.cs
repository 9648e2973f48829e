using UnityEngine;

namespace LaudMod {

    /// <summary>
    /// Lo común a todos los instrumentos: la posición en la mano, el modo tocar y las notas.
    /// </summary>
    public abstract class InstrumentoItem : ShipItem
    {
        /// <summary>
        /// May return null; ExtraLateUpdate then does nothing for that frame.
        /// </summary>
        public abstract Instrumento Datos { get; }

        /// <summary>
        /// OnBuy clears this so the press that bought the item does not also switch to play mode.
        /// It is set again on the first frame without a press.
        /// </summary>
        bool botonLiberado = true;

        /// <summary>
        /// Blend units per second: a full switch between poses takes 1/4 = 0.25 s.
        /// </summary>
        const float velocidadCambio = 4f;

        protected AudioSource fuente;
        protected bool tocando;

        public override void OnLoad()
        {
            // May stay null; Golpe looks it up again before each note.
            fuente = GetComponent<AudioSource>();
            Debug.Log(GetType().Name + " cargado. AudioSource encontrado: " + (fuente != null));
        }

        public override void OnBuy() { botonLiberado = false; }

        // Una clase hija puede devolver false para dejar el botón de usar al juego.
        protected virtual bool UsaTeclaUsar => true;

        /// <summary>
        /// Lo que llama el juego mientras se mantiene el botón de usar. Aquí solo se anota la
        /// pulsación; el cambio de modo se hace en ExtraLateUpdate.
        /// </summary>
        bool pulsadoEsteFotograma = false;
        bool pulsadoAntes = false;

        public override void OnAltHeld()
        {
            if (!UsaTeclaUsar) { base.OnAltHeld(); return; }
            // Only a flag is set here. ExtraLateUpdate consumes and clears it every frame, so a
            // frame without this call counts as released.
            pulsadoEsteFotograma = true;
        }

        // Mezcla entre las dos posiciones: 0 = en la mano, 1 = tocar
        float mezcla = 0f;

        // Componente del mod de ganchos, si lo hay
        Component colgable = null;

        public override void ExtraLateUpdate()
        {
            var inst = Datos;
            if (inst == null) return;

            // Solo el flanco de bajada del botón cambia de modo; tras comprarlo hay que soltarlo antes.
            bool pulsado = pulsadoEsteFotograma;
            pulsadoEsteFotograma = false;
            bool acabaDeBajarse = pulsado && !pulsadoAntes;
            pulsadoAntes = pulsado;
            if (!pulsado) botonLiberado = true;

            if (inst.Colgable && LaudPlugin.TipoAttachable != null &&
                LaudPlugin.PropPosicionColgado != null && LaudPlugin.PropGiroColgado != null)
            {
                // Cached once found. While the hook mod's component is missing, the lookup is
                // repeated every frame.
                if (colgable == null) colgable = GetComponent(LaudPlugin.TipoAttachable);
                if (colgable != null)
                {
                    // Written every frame, so edits to the hook offsets apply without reloading.
                    LaudPlugin.PropPosicionColgado.SetValue(colgable,
                        new Vector3(inst.ColgPosX.Value, inst.ColgPosY.Value, inst.ColgPosZ.Value), null);
                    LaudPlugin.PropGiroColgado.SetValue(colgable,
                        new Vector3(inst.ColgRotX.Value, inst.ColgRotY.Value, inst.ColgRotZ.Value), null);
                }
            }

            // Suelto en el suelo o a la espalda: todo de serie
            if (held == null)
            {
                tocando = false;
                mezcla = 0f;
                holdDistance = inst.ManoDistancia.Value;
                holdHeight = inst.ManoAltura.Value;
                heldRotationOffset = 0f;
                // Still called with false so subclasses can silence sustained voices when the item
                // is put down.
                LeerTeclas(false);
                return;
            }

            // Si ya lo estaba llevando y pulsa la segunda vez, pasa a modo tocar
            if (acabaDeBajarse && sold && botonLiberado)
            {
                tocando = !tocando;
                Debug.Log(GetType().Name + ": modo tocar " + (tocando ? "activado" : "desactivado"));
            }

            LeerTeclas(tocando);

            // Se pasa de una posición a la otra poco a poco, con una curva suave.
            mezcla = Mathf.MoveTowards(mezcla, tocando ? 1f : 0f, Time.deltaTime * velocidadCambio);
            // Smoothstep of mezcla eases both ends: 0.25 gives 0.156, 0.5 gives 0.5, and 0.75
            // gives 0.844.
            float t = mezcla * mezcla * (3f - 2f * mezcla);

            holdDistance = Mathf.Lerp(inst.ManoDistancia.Value, inst.TocarDistancia.Value, t);
            holdHeight = Mathf.Lerp(inst.ManoAltura.Value, inst.TocarAltura.Value, t);

            Vector3 d0 = new Vector3(inst.ReposoGiroX.Value, inst.ReposoGiroY.Value, inst.ReposoGiroZ.Value);
            Vector3 d1 = new Vector3(inst.TocarGiroX.Value, inst.TocarGiroY.Value, inst.TocarGiroZ.Value);
            Vector3 grados = Vector3.Lerp(d0, d1, t);
            // Rotate and the lateral shift below are relative to the current transform. They only
            // hold steady if the held pose is set again earlier in each frame.
            if (grados.sqrMagnitude > 0f)
                transform.Rotate(grados, Space.Self);

            // Desplazamiento lateral (Lateral en las opciones), después del giro.
            Camera cam = Camera.main;
            if (cam != null && t > 0.001f)
                transform.position += cam.transform.right * inst.TocarLateral.Value * t;
        }

        protected virtual void LeerTeclas(bool activo)
        {
            if (!activo) return;
            var inst = Datos;
            for (int i = 0; i < inst.Teclas.Length; i++)
            {
                if (inst.Teclas[i] != null && Input.GetKeyDown(inst.Teclas[i].Value))
                    Golpe(i);
            }
        }

        /// <summary>
        /// Factor de octava según las teclas de octava arriba y abajo. El Nacaires no cambia de octava.
        /// </summary>
        protected float FactorOctava()
        {
            // When both octave keys are held, up wins.
            if (Datos == LaudPlugin.Nacaires) return 1f;

            var arriba = LaudPlugin.TeclaOctavaArriba;
            var abajo = LaudPlugin.TeclaOctavaAbajo;
            if (arriba != null && arriba.Value != KeyCode.None && Input.GetKey(arriba.Value)) return 2f;
            if (abajo != null && abajo.Value != KeyCode.None && Input.GetKey(abajo.Value)) return 0.5f;
            return 1f;
        }

        // Si la nota tiene muestra suave, algo menos de la mitad de las veces suena ésa, más floja.
        // La fuerza de cada golpe varía un poco para que no suene siempre igual.
        protected void Golpe(int nota)
        {
            var inst = Datos;
            if (inst.Clips == null || nota >= inst.Clips.Length || inst.Clips[nota] == null) return;
            if (fuente == null) fuente = GetComponent<AudioSource>();   // por si el juego lo quitó
            if (fuente == null) return;

            AudioClip clip = inst.Clips[nota];
            float fuerza;
            // About 45% of hits use the soft sample at 0.6 to 0.85 force; the rest use the normal
            // sample at 0.8 to 1.
            if (inst.ClipsSuaves != null && nota < inst.ClipsSuaves.Length && inst.ClipsSuaves[nota] != null &&
                UnityEngine.Random.value < 0.45f)
            {
                clip = inst.ClipsSuaves[nota];
                fuerza = UnityEngine.Random.Range(0.6f, 0.85f);
            }
            else
            {
                fuerza = UnityEngine.Random.Range(0.8f, 1f);
            }

            // Cada nota puede tener su propio desvío en semitonos. Si el instrumento trae su
            // propio sonido por nota y no cambia de octava, suena en la fuente de serie.
            float octava = FactorOctava();
            // Pitch belongs to an AudioSource, so retuned notes go to a pooled voice. Setting the
            // pitch on fuente would retune notes still ringing there.
            if (inst.Desvios != null || octava != 1f)
            {
                AudioSource voz = VozLibre();
                float desvio = (inst.Desvios != null && nota < inst.Desvios.Length) ? inst.Desvios[nota] : 0f;
                // Example: a shift of 3 semitones one octave up gives 2^(3/12) * 2 ≈ 2.38. Notes
                // past the end of Desvios get a shift of 0.
                voz.pitch = Mathf.Pow(2f, desvio / 12f) * octava;
                voz.PlayOneShot(clip, inst.Volumen.Value * fuerza);
                return;
            }
            fuente.PlayOneShot(clip, inst.Volumen.Value * fuerza);
        }

        /// <summary>
        /// Voces propias, usadas por turno, para que cada golpe pueda llevar su propio tono
        /// sin pisar a los demás.
        /// </summary>
        AudioSource[] voces;
        int siguienteVoz;

        AudioSource VozLibre()
        {
            // Built on first use, and again if the first voice was destroyed. This relies on
            // fuente being non-null, which Golpe checks first.
            if (voces == null || voces[0] == null)
            {
                voces = new AudioSource[16];
                for (int i = 0; i < voces.Length; i++)
                {
                    var go = new GameObject("voz piano " + i.ToString());
                    go.transform.SetParent(transform, false);
                    var f = go.AddComponent<AudioSource>();
                    f.playOnAwake = false;
                    f.loop = false;
                    f.spatialBlend = fuente.spatialBlend;
                    f.rolloffMode = fuente.rolloffMode;
                    f.minDistance = fuente.minDistance;
                    f.maxDistance = fuente.maxDistance;
                    f.outputAudioMixerGroup = fuente.outputAudioMixerGroup;
                    voces[i] = f;
                }
            }
            AudioSource voz = voces[siguienteVoz];
            // Round robin over 16 voices: the 17th note reuses voice 0, and setting its pitch also
            // retunes any one-shot still sounding there.
            siguienteVoz = (siguienteVoz + 1) % voces.Length;
            return voz;
        }
    }

    [DefaultExecutionOrder(1000)]
    public class NacairesItem : InstrumentoItem
    {
        public override Instrumento Datos => LaudPlugin.Nacaires;
    }

    [DefaultExecutionOrder(1000)]
    public class KalimbaItem : InstrumentoItem
    {
        public override Instrumento Datos => LaudPlugin.Kalimba;
    }

    [DefaultExecutionOrder(1000)]
    public class ShamisenItem : InstrumentoItem
    {
        public override Instrumento Datos => LaudPlugin.Shamisen;
    }

}
