using UnityEngine;

namespace LaudMod
{
    // Zanfona. Ademas de la cuerda melodica lleva un bordon: un zumbido
    // continuo que suena mientras se toca el instrumento. La manivela del
    // modelo gira al ritmo del volumen del bordon.
    [DefaultExecutionOrder(1000)]
    public class ZanfonaItem : FlautaItem
    {
        // Rapidez de la rampa del bordon, en proporcion al volumen objetivo.
        private const float velocidadFondo = 2.5f;

        // Vueltas por segundo de la manivela con el bordon a pleno volumen.
        private const float vueltasPorSegundo = 1.2f;

        private AudioSource fondo;
        private RampaVolumen rampaFondo;
        private float volFondo;
        private Transform manivela;
        private bool buscadaManivela;

        public override Instrumento Datos { get { return LaudPlugin.Zanfona; } }

        protected override void LeerTeclas(bool activo)
        {
            base.LeerTeclas(activo);

            Instrumento datos = Datos;
            if (datos == null || datos.ClipFondo == null) { return; }

            if (fondo == null)
            {
                fondo = RampaVolumen.CrearVoz(gameObject, GetComponent<AudioSource>(), "bordon", out rampaFondo);
                fondo.clip = datos.ClipFondo;
            }

            // Without a VolumenFondo setting the drone uses 0.6 of the instrument volume.
            float volumenBase = datos.Volumen.Value * (datos.VolumenFondo != null ? datos.VolumenFondo.Value : 0.6f);
            float objetivo = activo ? volumenBase : 0f;
            // Step scales with volumenBase, so a full fade always takes about 0.4 s: at base 0.6
            // it moves 1.5 per second. The 0.01 floor keeps it moving when base is zero.
            volFondo = Mathf.MoveTowards(volFondo, objetivo, Time.deltaTime * velocidadFondo * Mathf.Max(volumenBase, 0.01f));
            rampaFondo.objetivo = volFondo;

            if (volFondo > 0.0001f && !fondo.isPlaying)
            {
                fondo.Play();
            }
            else if (volFondo <= 0.0001f && objetivo <= 0f && rampaFondo.Actual <= 0.0001f && fondo.isPlaying)
            {
                // Stops only once target, this value and the ramp's actual volume are all near
                // zero, so the fade-out is heard to the end.
                fondo.Stop();
            }

            // Looked up once; if missing it is never searched again.
            if (!buscadaManivela)
            {
                manivela = transform.Find("manivela");
                buscadaManivela = true;
            }

            if (manivela != null && volumenBase > 0.0001f)
            {
                float proporcion = volFondo / volumenBase;
                // At full drone this is 432 degrees per second.
                manivela.Rotate(Vector3.right, 360f * vueltasPorSegundo * proporcion * Time.deltaTime, Space.Self);
            }
        }
    }
}
