using System.Reflection;
using UnityEngine;

namespace LaudMod
{
    // Talking to the piano. Two keys while you look at it:
    //   "tocar" (default R) toggles the keyboard.
    //   "abrir" (default T) opens and closes a lid, the one you point at:
    //   the keyboard cover or the big lid.
    // Free movement stops while the piano is played.
    [DefaultExecutionOrder(1000)]
    public class PianoTapas : MonoBehaviour
    {
        private PianoItem piano;

        // Free movement stops while the piano is played. The player is
        // found by its type name and its switch is switched off and on by
        // reflection.
        private static System.Type tipoJugador;
        private static UnityEngine.Object jugador;
        private static FieldInfo campoMover;
        private static bool buscadoCampo;
        private bool bloqueando;

        // how fast the lids move, in full openings per second
        private const float velocidadTapa = 1.2f;

        // how far you can look at the piano from, and how far you walk
        // before playing stops
        private const float distanciaMirar = 3f;
        private const float distanciaSalir = 4f;

        /// <summary>
        /// Set before any lookup, so setup runs only once even when pieces are missing.
        /// </summary>
        private bool preparado;
        private Transform tapaGrande, tapaTeclas, brazoArriba, brazoAbajo;
        private Quaternion rotGrande0, rotTeclas0, rotArriba0, rotAbajo0;
        private Renderer rendTeclas, rendGrande; // to aim at the open lids with
        private Bounds zonaTeclas, zonaGrande;   // the lids' areas in the piano's space

        private float abiertoGrande, abiertoTeclas; // 0 shut, 1 open
        private bool quiereGrande, quiereTeclas;    // the lids are asked to open

        // the two arms that prop the big lid: brazo_abajo turns on the
        // piano, brazo_arriba on the lid, and their tips are kept together
        private bool hayBrazo;
        private Vector3 puntaAbajoLocal, puntaArribaLocal; // each tip, from its own pivot
        private Vector3 dirAbajo0, dirArriba0;             // where the arms lie shut
        private float largoAbajo, largoArriba;
        private float ladoCodo = 1f;  // which side the joint bends to, measured at start
        private float anguloBrazo;    // how far the big lid opens until the arms are stretched, signed as the configured angle

        private void Preparar()
        {
            preparado = true;
            tapaGrande = Buscar("tapa_grande");
            tapaTeclas = Buscar("tapa_teclas");
            brazoArriba = Buscar("brazo_arriba");
            brazoAbajo = Buscar("brazo_abajo");
            if (tapaGrande != null)
            {
                rotGrande0 = tapaGrande.localRotation;
                rendGrande = tapaGrande.GetComponent<Renderer>();
                zonaGrande = CajaLocal(tapaGrande);
            }
            if (tapaTeclas != null)
            {
                rotTeclas0 = tapaTeclas.localRotation;
                rendTeclas = tapaTeclas.GetComponent<Renderer>();
                zonaTeclas = CajaLocal(tapaTeclas);
            }
            Debug.Log("PIANO: piezas encontradas: tapa_grande " + (tapaGrande != null)
                + ", tapa_teclas " + (tapaTeclas != null)
                + ", brazo_arriba " + (brazoArriba != null)
                + ", brazo_abajo " + (brazoAbajo != null));
            // Without the big lid and both arms, hayBrazo stays false and the arms are never
            // moved.
            if (tapaGrande == null || brazoArriba == null || brazoAbajo == null)
            {
                return;
            }

            rotArriba0 = brazoArriba.localRotation;
            rotAbajo0 = brazoAbajo.localRotation;
            // each arm's tip is the far end of its own mesh
            if (!Punta(brazoAbajo, out puntaAbajoLocal) || !Punta(brazoArriba, out puntaArribaLocal))
            {
                return;
            }
            largoAbajo = puntaAbajoLocal.magnitude;
            largoArriba = puntaArribaLocal.magnitude;
            // These are the shut tip directions in each arm's parent space, because localRotation
            // maps the piece's space to its parent's.
            dirAbajo0 = rotAbajo0 * puntaAbajoLocal;
            dirArriba0 = rotArriba0 * puntaArribaLocal;
            // which side the joint bends to: where the lower tip lies
            // from the line between the two pivots
            Vector3 a0 = brazoAbajo.position, b0 = brazoArriba.position;
            Vector3 g0 = brazoAbajo.TransformPoint(puntaAbajoLocal);
            Vector3 d0 = tapaGrande.right;
            Vector3 u0 = (b0 - a0).normalized;
            Vector3 v0 = Vector3.Cross(d0, u0);
            // At start this is the same side test MoverBrazo uses, so the joint keeps bending
            // the way it was modelled.
            ladoCodo = Vector3.Dot(g0 - a0, v0) >= 0f ? 1f : -1f;

            // the big lid opens until the pivots are as far apart as
            // the two arms together can reach
            hayBrazo = largoAbajo > 0.001f && largoArriba > 0.001f;
            if (hayBrazo)
            {
                // the side comes from the configured angle
                float lado = LaudPlugin.PianoAnguloGrande.Value >= 0f ? 1f : -1f;
                // Stops just short of full reach so the joint stays solvable. For example,
                // arms of 0.3 and 0.2 give a limit of 0.499.
                float tope = (largoAbajo + largoArriba) * 0.998f;
                // Tries 1 to 150 degrees in 0.25 degree steps. brazo_arriba rides on the lid,
                // so its position moves with each step. If the limit is never reached,
                // anguloBrazo stays 0 and the configured angle is used.
                for (float g = 1f; g <= 150f; g += 0.25f)
                {
                    tapaGrande.localRotation = rotGrande0 * Quaternion.AngleAxis(lado * g, Vector3.right);
                    if ((brazoArriba.position - brazoAbajo.position).magnitude >= tope)
                    {
                        anguloBrazo = lado * g;
                        break;
                    }
                }
                // Restores the shut pose after the search.
                tapaGrande.localRotation = rotGrande0;
                Debug.Log("PIANO: la tapa grande se abre " + anguloBrazo.ToString("F1")
                    + " grados (brazo estirado)");
            }
            Debug.Log("PIANO: brazo largo abajo " + largoAbajo.ToString("F3") + " arriba "
                + largoArriba.ToString("F3") + " lado " + ladoCodo);
        }

        // the piece's own mesh bounds in the piano's space
        private Bounds CajaLocal(Transform pieza)
        {
            MeshFilter mf = pieza.GetComponent<MeshFilter>();
            // Starts as a point at the pivot. Without a mesh, the result is a zero-size box there.
            Bounds c = new Bounds(transform.InverseTransformPoint(pieza.position), Vector3.zero);
            if (mf == null || mf.sharedMesh == null)
            {
                return c;
            }
            Bounds m = mf.sharedMesh.bounds;
            // All 8 corners are carried into the piano's space, so the box stays axis-aligned
            // there even for rotated or scaled pieces. It can be larger than the mesh.
            for (int s = 0; s < 8; s++)
            {
                Vector3 esquina = m.center + Vector3.Scale(m.extents,
                    new Vector3((s & 1) == 0 ? -1 : 1, (s & 2) == 0 ? -1 : 1, (s & 4) == 0 ? -1 : 1));
                c.Encapsulate(transform.InverseTransformPoint(pieza.TransformPoint(esquina)));
            }
            return c;
        }

        // whether an item lies on top of the lid's area, so opening it
        // would knock the item off
        private bool CosasEncima(Bounds zona)
        {
            // the piano's axis that points most nearly up
            Vector3 up = transform.InverseTransformDirection(Vector3.up);
            Vector3 upAbs = new Vector3(Mathf.Abs(up.x), Mathf.Abs(up.y), Mathf.Abs(up.z));
            // The sign is kept, so a piano lying with a negative axis upward still gets the right
            // up.
            Vector3 norma = upAbs.x >= upAbs.y && upAbs.x >= upAbs.z
                ? new Vector3(Mathf.Sign(up.x), 0f, 0f)
                : (upAbs.y >= upAbs.z ? new Vector3(0f, Mathf.Sign(up.y), 0f) : new Vector3(0f, 0f, Mathf.Sign(up.z)));

            // the slab over the area in the piano's space: the lid's own
            // area, from the top of its shut mesh up by a fixed height
            const float cerca = 0.25f;
            Vector3 ext = zona.size;
            Vector3 normaAbs = new Vector3(Mathf.Abs(norma.x), Mathf.Abs(norma.y), Mathf.Abs(norma.z));
            // The slab matches the area across and is cerca thick along up. For example, a size of
            // (1.4, 0.05, 0.3) with y up gives (1.4, 0.25, 0.3).
            Vector3 mide = Vector3.Scale(ext, Vector3.one - normaAbs) + normaAbs * cerca;
            // This is the top face of the area along up. For example, centre y 0.8 and extents y
            // 0.025 give 0.825, so the slab centre sits at 0.95.
            float baseMetida = Vector3.Dot(zona.center, norma) + Vector3.Dot(zona.extents, normaAbs);
            Vector3 centroLocal = zona.center - norma * Vector3.Dot(zona.center, norma)
                + norma * (baseMetida + cerca * 0.5f);

            Vector3 centro = transform.TransformPoint(centroLocal);
            // OverlapBox takes world half-sizes, so the local ones are scaled by the piano's lossy
            // scale.
            Vector3 medio = Vector3.Scale(mide * 0.5f, transform.lossyScale);
            // the piano's own rigidbody is skipped
            string suya = LaudPlugin.Piano != null ? LaudPlugin.Piano.NombreObjeto + ":ItemRigidbody" : "";
            foreach (Collider col in Physics.OverlapBox(centro, medio, transform.rotation, -1, QueryTriggerInteraction.Ignore))
            {
                if (col.transform.IsChildOf(transform)) continue; // the piano's own parts
                string quien = col.attachedRigidbody != null ? col.attachedRigidbody.name : col.name;
                if (quien == suya) continue;
                // Only named item rigidbodies or parts of a ShipItem block the lid. Any other
                // collider is ignored. The first one found ends the check.
                if (quien.Contains(":ItemRigidbody") || col.GetComponentInParent<ShipItem>() != null)
                {
                    Debug.Log("PIANO: no abro la tapa, hay algo encima: " + quien);
                    return true;
                }
            }
            return false;
        }

        private Transform Buscar(string nombre)
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                // The piano root itself is skipped. Inactive children count, and the first match
                // in hierarchy order wins.
                if (t != transform && t.name == nombre) return t;
            }
            return null;
        }

        // the end of the mesh's longest axis that lies furthest from the
        // pivot, in the piece's own space
        private static bool Punta(Transform t, out Vector3 punta)
        {
            punta = Vector3.zero;
            MeshFilter mf = t.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return false;
            Bounds m = mf.sharedMesh.bounds;
            Vector3 medias = m.extents;
            Vector3 eje = medias.x >= medias.y && medias.x >= medias.z ? new Vector3(medias.x, 0f, 0f)
                : (medias.y >= medias.z ? new Vector3(0f, medias.y, 0f) : new Vector3(0f, 0f, medias.z));
            Vector3 a = m.center + eje, b = m.center - eje;
            // The end farther from the pivot is the tip. For example, centre (0, 0.1, 0) and
            // extents y 0.15 give (0, 0.25, 0) rather than (0, -0.05, 0).
            punta = a.sqrMagnitude >= b.sqrMagnitude ? a : b;
            return true;
        }

        private void LateUpdate()
        {
            if (!preparado)
            {
                Preparar();
            }
            if (piano == null)
            {
                piano = GetComponent<PianoItem>();
            }
            // While it is held, or not yet sold, it is not played.
            bool enMano = piano != null && piano.EnLaMano;
            if (piano != null)
            {
                bool tocando = piano.Tocando;

                Camera cam = Camera.main;
                // Holding it, not owning it, or having no camera stops playing on every frame.
                if (enMano || !piano.sold || cam == null)
                {
                    tocando = false;
                }
                else
                {
                    if (LaudPlugin.PianoTeclaTocar != null
                        && Input.GetKeyDown(LaudPlugin.PianoTeclaTocar.Value))
                    {
                        // While playing, the key always stops. Starting needs the player to be
                        // looking at the piano.
                        tocando = !tocando && LoMiro(cam);
                    }
                    // Measured from the camera to the piano's pivot, not to its colliders.
                    if (tocando && Vector3.Distance(cam.transform.position, transform.position)
                        > distanciaSalir)
                    {
                        tocando = false;
                    }
                }
                // Called every frame. TocarColocado logs only when the state changes.
                piano.TocarColocado(tocando);
            }
            bool pianoTocando = piano != null && piano.Tocando;
            BloquearJugador(pianoTocando);

            ActualizarTexto(enMano, pianoTocando);

            // open and close the lid that is pointed at
            if (!enMano && LaudPlugin.PianoTeclaAbrir != null && Input.GetKeyDown(LaudPlugin.PianoTeclaAbrir.Value))
            {
                Camera cam = Camera.main;
                RaycastHit golpe = default(RaycastHit);
                bool dentro = false;
                string todo = "";
                if (cam != null)
                {
                    // every collider the ray crosses, triggers included, is
                    // logged; the nearest one that is part of the piano wins
                    RaycastHit[] todos = Physics.RaycastAll(cam.transform.position,
                        cam.transform.forward, distanciaMirar, -1,
                        QueryTriggerInteraction.Collide);
                    float mejor = float.MaxValue;
                    foreach (RaycastHit r in todos)
                    {
                        todo += r.collider.name + " (" + r.distance.ToString("F2") + " m) ";
                        // Colliders in front of the piano do not block this, because every hit is
                        // checked.
                        if (r.collider.transform.IsChildOf(transform) && r.distance < mejor)
                        {
                            mejor = r.distance;
                            golpe = r;
                            dentro = true;
                        }
                    }
                }
                // which lid: a hit inside the keyboard cover's area (a little
                // enlarged) is the keyboard, any other hit the big lid
                int que = 0; // 0 nothing, 1 keyboard, 2 big lid
                // This is the distance to the current target. A lid's mesh must be closer to take
                // over.
                float distanciaTapa = float.MaxValue;
                if (dentro)
                {
                    distanciaTapa = golpe.distance;
                    Bounds zonaAmpliada = zonaTeclas;
                    // Expand grows the size, so each side moves out by 0.04.
                    zonaAmpliada.Expand(0.08f);
                    que = zonaAmpliada.Contains(transform.InverseTransformPoint(golpe.point)) ? 1 : 2;
                }
                if (cam != null)
                {
                    // looking at an open lid's own mesh also counts; the
                    // keyboard cover is checked first
                    Ray mira = new Ray(cam.transform.position, cam.transform.forward);
                    float distancia;
                    bool vistaTeclas = false;
                    if (abiertoTeclas > 0.5f && rendTeclas != null)
                    {
                        if (rendTeclas.bounds.IntersectRay(mira, out distancia)
                            && distancia < distanciaMirar && distancia < distanciaTapa)
                        {
                            que = 1; distanciaTapa = distancia;
                            vistaTeclas = true;
                        }
                    }
                    // When both open lids are in view, the keyboard cover wins.
                    if (!vistaTeclas && abiertoGrande > 0.5f && rendGrande != null)
                    {
                        if (rendGrande.bounds.IntersectRay(mira, out distancia)
                            && distancia < distanciaMirar && distancia < distanciaTapa)
                        {
                            que = 2; distanciaTapa = distancia;
                        }
                    }
                }
                Debug.Log("PIANO: tecla de abrir pulsada. El rayo toca: "
                    + (todo == "" ? "nada" : todo) + " -> tapa " + que);
                if (que != 0)
                {
                    // a lid does not open while something lies on it; the
                    // big lid also stays shut while something lies on the
                    // keyboard cover. Closing is always allowed.
                    bool esTapaTeclas = que == 1;
                    if (esTapaTeclas)
                    {
                        // Opening is refused while something lies on the cover. When closing, the
                        // check is skipped by the short circuit.
                        if (quiereTeclas || !CosasEncima(zonaTeclas)) quiereTeclas = !quiereTeclas;
                    }
                    else
                    {
                        if (quiereGrande || !(CosasEncima(zonaGrande) || CosasEncima(zonaTeclas))) quiereGrande = !quiereGrande;
                    }
                    // Logs the requested state, even when opening was refused.
                    Debug.Log("PIANO: tapa " + (esTapaTeclas ? "de las teclas " + (quiereTeclas ? "abierta" : "cerrada")
                        : "grande " + (quiereGrande ? "abierta" : "cerrada")));
                }
            }

            // Playing forces the cover open without changing quiereTeclas, so the cover returns to
            // its requested state when playing stops. This opening skips the check for items on
            // top.
            bool abrirTeclas = quiereTeclas || pianoTocando;
            // At 1.2 per second, a full swing takes about 0.83 s whatever the frame rate.
            abiertoTeclas = Mathf.MoveTowards(abiertoTeclas, abrirTeclas ? 1f : 0f, Time.deltaTime * velocidadTapa);
            abiertoGrande = Mathf.MoveTowards(abiertoGrande, quiereGrande ? 1f : 0f, Time.deltaTime * velocidadTapa);

            // each lid turns about its own x axis by the configured angle
            if (tapaTeclas != null)
            {
                // The sign of the configured angle sets the opening direction.
                float a = Suave(abiertoTeclas) * LaudPlugin.PianoAnguloTeclas.Value;
                tapaTeclas.localRotation = rotTeclas0 * Quaternion.AngleAxis(a, Vector3.right);
            }
            if (tapaGrande != null)
            {
                // opened until the arms are stretched (measured), or the
                // configured angle when that could not be measured
                float angulo = anguloBrazo != 0f ? anguloBrazo : LaudPlugin.PianoAnguloGrande.Value;
                float c = Suave(abiertoGrande) * angulo;
                tapaGrande.localRotation = rotGrande0 * Quaternion.AngleAxis(c, Vector3.right);
            }
            // the arms follow the lid every frame
            if (hayBrazo)
            {
                // This runs after the lid's pose is set this frame, so the arms match it.
                MoverBrazo();
            }
        }

        // The player's free movement switch is switched off while the piano
        // plays and back on otherwise.
        private void BloquearJugador(bool bloquear)
        {
            // Reflection and the player search happen only when the state changes.
            if (bloquear == bloqueando)
            {
                return;
            }
            // the player's type and its movement switch are looked up once
            if (!buscadoCampo)
            {
                buscadoCampo = true;
                // The type is matched by its bare name in the first assembly that has it.
                foreach (Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    tipoJugador = a.GetType("OVRPlayerController");
                    if (tipoJugador != null) break;
                }
                if (tipoJugador != null)
                {
                    campoMover = tipoJugador.GetField("EnableLinearMovement",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                Debug.Log("PIANO: jugador encontrado " + (tipoJugador != null) + ", interruptor de andar " + (campoMover != null));
                if (tipoJugador != null && campoMover == null)
                {
                    string todas = "";
                    foreach (FieldInfo f in tipoJugador.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (f.FieldType == typeof(bool)) todas += f.Name + " ";
                    }
                    Debug.Log("PIANO: no encuentro como parar al jugador. Interruptores: " + todas);
                }
            }
            // This static is shared by all pianos. Unity's null check searches again after the
            // player object is destroyed.
            if (jugador == null && tipoJugador != null) jugador = UnityEngine.Object.FindObjectOfType(tipoJugador);
            if (campoMover != null && jugador != null)
            {
                // The switch is false while playing and true otherwise.
                campoMover.SetValue(jugador, !bloquear);
            }
            bloqueando = bloquear;
        }

        private void OnDisable()
        {
            // Gives movement back when the piano is disabled or destroyed, which also clears a
            // block left on.
            BloquearJugador(false);
        }

        private void ActualizarTexto(bool enMano, bool tocando)
        {
            if (piano == null || enMano || !piano.sold)
            {
                if (piano != null)
                {
                    piano.TextoAyuda = null;
                }
                return;
            }
            string abrir = LaudPlugin.PianoTeclaAbrir != null ? LaudPlugin.PianoTeclaAbrir.Value.ToString() : "T";
            string tocar = LaudPlugin.PianoTeclaTocar != null ? LaudPlugin.PianoTeclaTocar.Value.ToString() : "R";
            if (tocando)
            {
                piano.TextoAyuda = "(" + tocar + ") stop playing\n(" + abrir + ") open/close lid";
            }
            else
            {
                piano.TextoAyuda = "(" + tocar + ") play\n(" + abrir + ") open/close lid";
            }
            // redraw the prompt right away when it changes
            if (piano.lookText != piano.TextoAyuda)
            {
                piano.UpdateLookText();
            }
        }

        // looking at the piano: any of its colliders along the ray, or an
        // open lid's own mesh, within reach
        private bool LoMiro(Camera cam)
        {
            Ray mira = new Ray(cam.transform.position, cam.transform.forward);
            // Any piano collider along the ray counts, even one behind something else.
            foreach (RaycastHit r in Physics.RaycastAll(mira, distanciaMirar, -1, QueryTriggerInteraction.Collide))
            {
                if (r.collider.transform.IsChildOf(transform))
                {
                    return true;
                }
            }
            float distancia;
            if (rendTeclas != null && abiertoTeclas > 0.5f
                && rendTeclas.bounds.IntersectRay(mira, out distancia)
                && distancia < distanciaMirar) return true;
            if (rendGrande != null && abiertoGrande > 0.5f
                && rendGrande.bounds.IntersectRay(mira, out distancia)
                && distancia < distanciaMirar) return true;
            return false;
        }

        // 0 to 1 eased, slow at both ends
        private static float Suave(float x)
        {
            // Maps 0, 0.5 and 1 to themselves, with zero slope at both ends. For example, 0.25
            // gives 0.15625.
            return x * x * (3f - 2f * x);
        }

        // places the two arms so their tips meet: brazo_abajo turns on the
        // piano, brazo_arriba on the big lid
        private void MoverBrazo()
        {
            brazoAbajo.localRotation = rotAbajo0;

            // the joint is where two circles around the pivots, with the
            // arms' lengths as radii, cross, on the side measured at start
            Vector3 a = brazoAbajo.position;
            Vector3 d = brazoArriba.position - a;
            float dist = d.magnitude;
            // When the pivots coincide nothing can be solved, so the arms keep their last pose.
            if (dist < 0.0001f) return;
            Vector3 u = d / dist;
            // Built the same way as at start, so ladoCodo picks the same side.
            Vector3 v = Vector3.Cross(tapaGrande.right, u).normalized;
            // The clamp keeps a triangle possible. Past full reach, the joint lands on the line
            // between the pivots.
            dist = Mathf.Clamp(dist, Mathf.Abs(largoAbajo - largoArriba) + 0.0001f,
                largoAbajo + largoArriba - 0.0001f);
            // This uses the law of cosines along the pivot line. With 0.3, 0.2 and a distance of
            // 0.4: x = 0.2625 and y ≈ 0.145.
            float x = (largoAbajo * largoAbajo - largoArriba * largoArriba + dist * dist) / (2f * dist);
            float y = Mathf.Sqrt(Mathf.Max(0f, largoAbajo * largoAbajo - x * x));
            Vector3 g = a + u * x + v * (y * ladoCodo); // the joint lands here

            // each arm turns from its shut direction toward the joint, in
            // its parent's space
            Vector3 dirGAbajo = transform.InverseTransformPoint(g) - brazoAbajo.localPosition;
            brazoAbajo.localRotation = Quaternion.FromToRotation(dirAbajo0, dirGAbajo) * rotAbajo0;

            // This expects brazo_arriba to sit directly under tapa_grande.
            Vector3 g2 = tapaGrande.InverseTransformPoint(g); // and tapa_grande's space
            Vector3 dirGArriba = g2 - brazoArriba.localPosition;
            brazoArriba.localRotation = Quaternion.FromToRotation(dirArriba0, dirGArriba) * rotArriba0;
        }
    }
}
