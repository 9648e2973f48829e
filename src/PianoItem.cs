using UnityEngine;

namespace LaudMod
{
    /// <summary>
    /// Unity runs these callbacks after scripts with a lower execution order, which defaults to 0.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class PianoItem : InstrumentoItem
    {
        public override Instrumento Datos { get { return LaudPlugin.Piano; } }

        // Shown on the look prompt, set by PianoTapas while the piano is
        // sold and not held. In a hand the normal prompt is left alone.
        public string TextoAyuda;

        // True while the piano is laid out to be played.
        public bool Tocando { get { return tocando; } }

        public bool EnLaMano
        {
            get { return held != null; }
        }

        /// <summary>
        /// Overridden empty, so the base version never runs for the piano.
        /// </summary>
        public override void ExtraLateUpdate() { }

        /// <summary>
        /// Playing is switched by PianoTapas through TocarColocado, not by this key.
        /// </summary>
        protected override bool UsaTeclaUsar { get { return false; } }

        public override void UpdateLookText()
        {
            base.UpdateLookText();
            // The base text is built first, so an empty or null TextoAyuda leaves it unchanged.
            if (sold && held == null && !string.IsNullOrEmpty(TextoAyuda))
            {
                lookText = TextoAyuda;
            }
        }

        // PianoTapas decides when the piano is played (a key and the looking
        // direction). This switches the keyboard on and off and says so in
        // the log.
        public void TocarColocado(bool activo)
        {
            if (activo != tocando)
            {
                Debug.Log("PIANO: modo tocar " + (activo ? "activado" : "desactivado"));
            }
            // Both are applied on every call, even when nothing changes. Only the log is limited
            // to changes.
            tocando = activo;
            LeerTeclas(activo);
        }
    }
}
