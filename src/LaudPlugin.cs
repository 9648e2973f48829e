/*
 * Turns a set of instruments into game items: it defines each instrument's data, binds its
 * settings, loads prefabs and audio clips from an asset bundle next to the plugin, gives each
 * prefab an audio source and an item component, and puts it into the game's prefab directory at a
 * fixed index. Registration happens in Awake when the directory already exists, or otherwise
 * through a Harmony prefix on the directory's Start. Once an instrument is registered, a coroutine
 * builds a shop spawner under a named root object in its configured scene. Update keeps prices
 * current, snaps unsold items back onto their spawner and follows spawner moves made through the
 * settings. A second Harmony patch keeps unsold, unheld instruments out of boats, and hanging
 * offsets are registered by reflection when an optional hanging add-on's types can be found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LaudMod
{
    // ============ EL PLUGIN ============
    //
    // Define los instrumentos, ata sus ajustes, carga el paquete con los
    // prefabs y los sonidos, los registra en el directorio de objetos del
    // juego y los coloca en su tienda.
    // ====================================

    [BepInPlugin("com.selvavel.musicmod", "MusicMod", "1.3.0")]
    public class LaudPlugin : BaseUnityPlugin
    {
        // --- LOS INSTRUMENTOS ---
        public static Instrumento Laud;
        public static Instrumento Flauta;
        public static Instrumento Nacaires;
        public static Instrumento Zanfona;
        public static Instrumento Piano;
        public static Instrumento Kalimba;
        public static Instrumento Violin;
        public static Instrumento Shamisen;
        /// <summary>
        /// Starts as an empty array rather than null, so Update, AlCargarEscena and the other loops
        /// over it do nothing until Awake fills it.
        /// </summary>
        public static Instrumento[] Todos = new Instrumento[0];

        // --- AJUSTES GENERALES ---
        public static ConfigEntry<KeyCode> PianoTeclaAbrir;
        /// <summary>
        /// Only the bindings are made here; no code in this class reads the piano keys or the lid
        /// angles.
        /// </summary>
        public static ConfigEntry<KeyCode> PianoTeclaTocar;
        /// <summary>
        /// Bound with LeftShift and LeftAlt as defaults; per the descriptions, None turns the
        /// octave shift off.
        /// </summary>
        public static ConfigEntry<KeyCode> TeclaOctavaArriba;
        public static ConfigEntry<KeyCode> TeclaOctavaAbajo;
        public static ConfigEntry<float> PianoAnguloGrande;
        public static ConfigEntry<float> PianoAnguloTeclas;

        // --- COLGADO EN LA PARED (HooksHangMore, si esta instalado) ---
        public static Type TipoAttachable;
        /// <summary>
        /// These two stay null unless RegistrarColgado finds the add-on's attachable type and its
        /// public PositionOffset and RotationOffset properties. Any reader of them must allow for
        /// null.
        /// </summary>
        public static PropertyInfo PropPosicionColgado;
        public static PropertyInfo PropGiroColgado;

        /// <summary>
        /// Defaults to None, and Update checks for None before calling Input.GetKeyDown, so the
        /// locate tool is off unless the internal file sets a key.
        /// </summary>
        private ConfigEntry<KeyCode> teclaLocalizar;
        /// <summary>
        /// Static so that the static Precio can read it. When true, every unsold instrument and
        /// every registered prefab is priced at 2 on the next one-second pass.
        /// </summary>
        private static ConfigEntry<bool> preciosDePrueba;
        private static ManualLogSource Log;
        /// <summary>
        /// Starts at 0, so the first Update already runs the one-second pass. After that it moves
        /// one second ahead of Time.time on each pass.
        /// </summary>
        private float proximaRevisionPrecios;
        /// <summary>
        /// Shared prefab materials are adjusted in place. Keeping them in this set stops a material
        /// used by more than one prefab from being gamma-converted twice.
        /// </summary>
        private static readonly HashSet<Material> coloresArreglados = new HashSet<Material>();

        /// <summary>
        /// The lute uses these two names as its default shop scene and root; the other instruments
        /// spell theirs out inline.
        /// </summary>
        private const string islaInicio = "island 21 M (siren song)";
        private const string raizInicio = "island 21 M (siren song) scenery";

        /// <summary>
        /// Order matters here. Instruments are created and bound before anything reads their config
        /// entries. The bundle is loaded before prefabs are prepared, and prefabs are prepared
        /// before the directory patch or direct insertion can register them.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Logger.LogInfo("MusicMod cargado correctamente: laud, flauta xiao, nacaires y zanfona");

            // For the lute, Sonidos, SonidosSuaves, NombresNotas and TeclasDefecto each have 8
            // entries that line up by index. CargarPaquete builds Clips and ClipsSuaves in that
            // same order. The lute is the only instrument here that sets SonidosSuaves.
            Laud = new Instrumento
            {
                Clave = "laud",
                NombrePrefab = "laud",
                NombreObjeto = "lute",
                Prefijo = "Lute - ",
                Indice = 20391,
                Precio = 450,
                Masa = 2f,
                AlturaMueble = 0.15f,
                Sostenido = false,
                Sonidos = new[] { "nota1_do", "nota2_re", "nota3_mi", "nota_fa", "nota4_sol", "nota5_la", "nota_si", "nota_do_alto" },
                SonidosSuaves = new[] { "nota1_do_suave", "nota2_re_suave", "nota3_mi_suave", "nota_fa_suave", "nota4_sol_suave", "nota5_la_suave", "nota_si_suave", "nota_do_alto_suave" },
                NombresNotas = new[] { "C", "D", "E", "F", "G", "A", "B", "HighC" },
                TeclasDefecto = new[] { KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0, KeyCode.Y, KeyCode.U, KeyCode.I },
                DefTocar = new[] { 0.44f, -0.38f, 0.125f, 300f, 180f, 0f },
                DefMano = new[] { 0.5f, 0f, 8f, 240f, 90f },
                DefEscena = islaInicio,
                DefRaiz = raizInicio,
                DefTienda = new[] { 28.444f, 2.28f, 30f, 25f, 0f },
                DefColgado = new[] { -0.004f, -0.39f, -0.15f, 0f, -90f, 90f }
            };

            // The flute is the only instrument that sets DefTocarViejo and DefManoViejo next to
            // DefTocar and DefMano. Sostenido is true, which makes its AudioSource loop.
            Flauta = new Instrumento
            {
                Clave = "flauta",
                NombrePrefab = "flauta",
                NombreObjeto = "xiao flute",
                Prefijo = "Flute - ",
                Indice = 20392,
                Precio = 240,
                Masa = 0.5f,
                AlturaMueble = 0.05f,
                Sostenido = true,
                Sonidos = new[] { "flauta_nota1_re", "flauta_nota2_mi", "flauta_nota3_fa_sost", "flauta_nota4_sol", "flauta_nota5_la", "flauta_nota6_si", "flauta_nota7_do_sost", "flauta_nota8_re_alto" },
                NombresNotas = new[] { "D", "E", "FSharp", "G", "A", "B", "CSharp", "HighD" },
                TeclasDefecto = new[] { KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0, KeyCode.Y, KeyCode.U, KeyCode.I },
                DefTocar = new[] { 0.3f, -0.1f, 0f, 270f, 270f, 90f },
                DefMano = new[] { 0.45f, -0.2f, 180f, 0f, 180f },
                DefTocarViejo = new[] { 0.3f, -0.1f, 0f, 270f, 90f, 90f },
                DefManoViejo = new[] { 0.45f, -0.2f, 180f, 0f, 0f },
                DefEscena = "island 11 E (Crab Beach)",
                DefRaiz = "island 11 E (crab beach) scenery",
                DefTienda = new[] { 384.554f, 12.714f, -216.758f, 0f, 90f },
                DefColgado = new[] { 0f, -0.1f, -0.1f, 0f, 0f, 0f }
            };

            // The nakers have 4 sounds, names and keys, and set Colgable to false with no
            // DefColgado. RegistrarColgado therefore skips them.
            Nacaires = new Instrumento
            {
                Clave = "nacaires",
                NombrePrefab = "nacaires",
                NombreObjeto = "nakers",
                Prefijo = "Nakers - ",
                Indice = 20393,
                Precio = 360,
                Masa = 3f,
                AlturaMueble = 0.12f,
                Sostenido = false,
                Sonidos = new[] { "nacaires_golpe1_grande_centro", "nacaires_golpe2_grande_borde", "nacaires_golpe3_pequeno_centro", "nacaires_golpe4_pequeno_borde" },
                NombresNotas = new[] { "BigCenter", "BigEdge", "SmallCenter", "SmallEdge" },
                TeclasDefecto = new[] { KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9 },
                DefTocar = new[] { 0.5f, -0.45f, 0f, 0f, 0f, 0f },
                DefMano = new[] { 0.45f, -0.1f, 0f, 0f, 0f },
                DefEscena = "island 3 A Neverdin",
                DefRaiz = "island 3 A (neverdin) scenery",
                DefTienda = new[] { 106.973f, 10.6f, -18.371f, 0f, 0f },
                Colgable = false
            };

            // Archivo interno: ajustes que no se guardan en el cfg del usuario
            ConfigFile interno = new ConfigFile(Path.Combine(Paths.ConfigPath, "musicmod_interno_no_usado.cfg"), false);
            interno.SaveOnConfigSet = false;

            // The hurdy-gurdy has 10 indexed sounds plus SonidoFondo. CargarPaquete loads that
            // extra clip into ClipFondo, separate from the Clips array.
            Zanfona = new Instrumento
            {
                Clave = "zanfona",
                NombrePrefab = "zanfona",
                NombreObjeto = "hurdy gurdy",
                Prefijo = "Hurdy Gurdy - ",
                Indice = 20394,
                Precio = 600,
                Masa = 3f,
                AlturaMueble = 0.12f,
                Sostenido = true,
                Colgable = false,
                Sonidos = new[] { "zanfona_nota01_mi", "zanfona_nota02_fa_sost", "zanfona_nota03_sol_sost", "zanfona_nota04_la", "zanfona_nota05_si", "zanfona_nota06_do_sost", "zanfona_nota07_re_sost", "zanfona_nota08_mi", "zanfona_nota09_fa_sost", "zanfona_nota10_sol_sost" },
                SonidoFondo = "zanfona_bordon",
                NombresNotas = new[] { "E", "FSharp", "GSharp", "A", "B", "CSharp", "DSharp", "HighE", "HighFSharp", "HighGSharp" },
                TeclasDefecto = new[] { KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0, KeyCode.Y, KeyCode.U, KeyCode.I, KeyCode.O, KeyCode.P },
                DefTocar = new[] { 0.5f, -0.3f, 0.125f, 350f, 180f, 0f },
                DefMano = new[] { 0.5f, 0f, 8f, 240f, 90f },
                DefEscena = "island 34 M (monastery)",
                DefRaiz = "_scenery",
                DefTienda = new[] { 420.158f, 4.386f, 391.355f, 0f, 0f },
                DefColgado = new float[6]
            };

            // The piano lists 13 entries in Sonidos, Desvios, NombresNotas and TeclasDefecto, all
            // index-aligned. Each entry with Desvios 1 reuses the sound name of the entry before
            // it, and those entries sit at the sharp note names. PrepararPrefab also marks only
            // this instrument as big and gives it PianoTapas.
            Piano = new Instrumento
            {
                Clave = "piano",
                NombrePrefab = "piano",
                NombreObjeto = "square piano",
                Prefijo = "Piano - ",
                Indice = 20396,
                Precio = 8750,
                Masa = 40f,
                AlturaMueble = 0f,
                Sostenido = false,
                Colgable = false,
                Sonidos = new[] { "piano_nota1_do", "piano_nota1_do", "piano_nota2_re", "piano_nota2_re", "piano_nota3_mi", "piano_nota4_fa", "piano_nota4_fa", "piano_nota5_sol", "piano_nota5_sol", "piano_nota6_la", "piano_nota6_la", "piano_nota7_si", "piano_nota8_do_alto" },
                Desvios = new[] { 0f, 1f, 0f, 1f, 0f, 0f, 1f, 0f, 1f, 0f, 1f, 0f, 0f },
                NombresNotas = new[] { "LowC", "CSharp", "D", "DSharp", "E", "F", "FSharp", "G", "GSharp", "A", "ASharp", "B", "HighC" },
                TeclasDefecto = new[] { KeyCode.C, KeyCode.G, KeyCode.V, KeyCode.H, KeyCode.B, KeyCode.N, KeyCode.J, KeyCode.M, KeyCode.K, KeyCode.Comma, KeyCode.L, KeyCode.Period, KeyCode.Minus },
                DefTocar = new[] { 1.2f, -0.9f, 0f, 0f, 180f, 0f },
                DefMano = new[] { 1.5f, -0.9f, 0f, 180f, 0f },
                DefEscena = "island 18 M (Oasis)",
                DefRaiz = "island 18 M (Oasis) scenery",
                DefTienda = new[] { -100.395f, 8.65f, 46.95f, 228f, 0f }
            };

            Kalimba = new Instrumento
            {
                Clave = "kalimba",
                NombrePrefab = "kalimba",
                NombreObjeto = "kalimba",
                Prefijo = "Kalimba - ",
                Indice = 20395,
                Precio = 360,
                Masa = 0.8f,
                AlturaMueble = 0.03f,
                Sostenido = false,
                Colgable = false,
                Sonidos = new[] { "kalimba_nota01_do", "kalimba_nota02_re", "kalimba_nota03_mi", "kalimba_nota04_fa", "kalimba_nota05_sol", "kalimba_nota06_la", "kalimba_nota07_si", "kalimba_nota08_do_alto", "kalimba_nota09_re_alto", "kalimba_nota10_mi_alto" },
                NombresNotas = new[] { "C", "D", "E", "F", "G", "A", "B", "HighC", "HighD", "HighE" },
                TeclasDefecto = new[] { KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0, KeyCode.Y, KeyCode.U, KeyCode.I, KeyCode.O, KeyCode.P },
                DefTocar = new[] { 0.4f, -0.15f, 0f, 30f, 180f, 0f },
                DefMano = new[] { 0.45f, -0.15f, 30f, 180f, 0f },
                DefEscena = "island 2 A AlNilem",
                DefRaiz = "island 2 A (alnilem) scenery",
                DefTienda = new[] { 267.963f, 13.485f, 56.3f, 0f, 0f },
                DefColgado = new[] { 0f, -0.1f, -0.1f, 0f, 0f, 0f }
            };

            Violin = new Instrumento
            {
                Clave = "violin",
                NombrePrefab = "violin",
                NombreObjeto = "violin",
                Prefijo = "Violin - ",
                Indice = 20397,
                Precio = 3000,
                Masa = 1f,
                AlturaMueble = 0.06f,
                Sostenido = true,
                Sonidos = new[] { "violin_nota1_la", "violin_nota2_si", "violin_nota3_do_sost", "violin_nota4_re", "violin_nota5_mi", "violin_nota6_fa_sost", "violin_nota7_sol_sost", "violin_nota8_la_alto" },
                NombresNotas = new[] { "A", "B", "CSharp", "D", "E", "FSharp", "GSharp", "HighA" },
                TeclasDefecto = new[] { KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0, KeyCode.Y, KeyCode.U, KeyCode.I },
                DefTocar = new[] { 0.3f, -0.2f, -0.1f, 10f, 160f, 15f },
                DefMano = new[] { 0.5f, -0.2f, 0f, 180f, 0f },
                DefEscena = "island 25 (chronos)",
                DefRaiz = "island 25 (chronos) scenery",
                DefTienda = new[] { 545.192f, 8.4f, 451.623f, 45f, 4f },
                DefColgado = new[] { 0f, -0.28f, -0.1f, 90f, 270f, 90f }
            };

            Shamisen = new Instrumento
            {
                Clave = "shamisen",
                NombrePrefab = "shamisen",
                NombreObjeto = "shamisen",
                Prefijo = "Shamisen - ",
                Indice = 20398,
                Precio = 3840,
                Masa = 1.5f,
                AlturaMueble = 0.06f,
                Sostenido = false,
                Sonidos = new[] { "shamisen_nota1_sol", "shamisen_nota2_lab", "shamisen_nota3_do", "shamisen_nota4_reb", "shamisen_nota5_fa", "shamisen_nota6_sol", "shamisen_nota7_lab", "shamisen_nota8_do_alto" },
                NombresNotas = new[] { "LowG", "LowAb", "C", "Db", "F", "G", "Ab", "HighC" },
                TeclasDefecto = new[] { KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0, KeyCode.Y, KeyCode.U, KeyCode.I },
                DefTocar = new[] { 0.34f, -0.4f, 0f, -25f, 10f, 15f },
                DefMano = new[] { 0.5f, -0.3f, 0f, 180f, 0f },
                DefEscena = "island 27 Lagoon SwampShipyard",
                DefRaiz = "island scenery Lagoon Shipyard",
                DefTienda = new[] { 3.9f, 5.44f, 34.322f, 90f, -15f },
                DefColgado = new[] { 0f, -0.3f, -0.08f, 0f, 180f, 0f }
            };

            // This order is the order of every later loop: binding, loading, preparing, inserting,
            // shop setup, price updates and spawner moves.
            Todos = new[] { Laud, Flauta, Nacaires, Zanfona, Piano, Kalimba, Violin, Shamisen };
            foreach (Instrumento ins in Todos)
            {
                // Each instrument is bound against both the user config and the internal file
                // before any code reads entries such as ManoDistancia or TiendaEscena.
                ins.Atar(Config, interno);
            }

            // Only the octave keys and the two piano keys go into the user's config. The lid
            // angles and the test settings below go into the internal file.
            TeclaOctavaArriba = Config.Bind("General - Octave", "OctaveUp", KeyCode.LeftShift, "Hold it while playing: the notes sound one octave higher (None = off)");
            TeclaOctavaAbajo = Config.Bind("General - Octave", "OctaveDown", KeyCode.LeftAlt, "Hold it while playing: the notes sound one octave lower (None = off)");
            PianoTeclaAbrir = Config.Bind("Piano - Keys", "OpenLid", KeyCode.T, "Key to open or close the piano lid you are looking at");
            PianoTeclaTocar = Config.Bind("Piano - Keys", "Play", KeyCode.R, "Key to start or stop playing the piano you are looking at (it must be placed, not in your hands)");
            PianoAnguloGrande = interno.Bind("Piano - Tapas", "AnguloTapaGrande", -45f, "Grados que se abre la tapa grande (si gira hacia el lado contrario, cambia el signo)");
            PianoAnguloTeclas = interno.Bind("Piano - Tapas", "AnguloTapaTeclas", -100f, "Grados que se abre la tapa de las teclas (si gira hacia el lado contrario, cambia el signo)");
            teclaLocalizar = interno.Bind("Pruebas", "TeclaLocalizar", KeyCode.None, "Al pulsarla escribe en el log la isla, la raiz y la posicion del punto al que miras (para colocar tiendas). None = desactivada");
            // Off by default. When it is switched on, Precio returns 2 for every call, so prices
            // drop within a second because of the pass in Update.
            preciosDePrueba = interno.Bind("Pruebas", "PreciosDePrueba", false, "Si esta activado, los instrumentos sin vender cuestan casi nada (para probarlos). Desactivalo para jugar normal");

            // The handler only starts PonerEnTienda coroutines, and those wait until Registrado is
            // true. Subscribing before registration is therefore harmless.
            SceneManager.sceneLoaded += AlCargarEscena;
            // When the bundle is missing or cannot be opened, every Prefab stays null. The loop
            // below then prepares nothing and no instrument is registered.
            CargarPaquete();
            foreach (Instrumento ins in Todos)
            {
                // Instruments whose prefab failed to load are skipped here, and InsertarTodos
                // skips them too, so they never get a directory slot.
                if (ins.Prefab != null)
                {
                    PrepararPrefab(ins);
                }
            }

            // This patches only the nested ParcheDirectorio class. The EnterBoat prefixes are
            // added separately, under their own Harmony id.
            new Harmony("com.selvavel.musicmod").CreateClassProcessor(typeof(ParcheDirectorio)).Patch();
            // The boat guard is installed in Awake, before any spawner exists, so items made by a
            // spawner are covered from the start.
            ProtegerTiendasDeBarcos();

            // Si el directorio ya existe, se registran ya y se rehace la lista de objetos
            if (PrefabsDirectory.instance != null)
            {
                // This covers a directory that already ran Start before this plugin loaded, so the
                // Start prefix would come too late. PopulateShipItems is non-public, which is why
                // it is called by reflection after the array is grown.
                InsertarTodos(PrefabsDirectory.instance);
                AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(PrefabsDirectory.instance, null);
            }
            // Started last so that the shop checks and the late slot check run after all
            // synchronous setup above.
            StartCoroutine(Comprobar());
        }

        // Parchea todos los EnterBoat del juego para que un instrumento de tienda sin vender no suba al barco
        private void ProtegerTiendasDeBarcos()
        {
            // The separate Harmony id keeps these EnterBoat prefixes apart from the directory
            // patch.
            Harmony harmony = new Harmony("com.selvavel.musicmod.tiendas");
            MethodInfo prefijo = typeof(LaudPlugin).GetMethod("NoSubirSiEnTienda", BindingFlags.Static | BindingFlags.NonPublic);
            int protegidos = 0;
            // Every type in the assembly that declares ShipItem is scanned. DeclaredOnly means
            // each EnterBoat body is patched once, on the type that declares it, and never again
            // through a subclass.
            foreach (Type tipo in typeof(ShipItem).Assembly.GetTypes())
            {
                foreach (MethodInfo metodo in tipo.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Abstract methods have no body to patch, and open generic methods cannot be
                    // patched directly, so both are skipped.
                    if (metodo.Name != "EnterBoat" || metodo.IsAbstract || metodo.ContainsGenericParameters)
                        continue;
                    try
                    {
                        // The same static prefix goes on every match. A failure on one method is
                        // logged and the scan goes on to the rest.
                        harmony.Patch(metodo, new HarmonyMethod(prefijo));
                        protegidos++;
                        Logger.LogInfo("TIENDA: protegido " + tipo.Name + ".EnterBoat");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("TIENDA: no he podido proteger " + tipo.Name + ".EnterBoat: " + ex.Message);
                    }
                }
            }
            if (protegidos == 0)
            {
                Logger.LogWarning("TIENDA: no he encontrado EnterBoat en el juego");
            }
        }

        /// <summary>
        /// Harmony prefix for every EnterBoat, with __instance supplied by Harmony. Returning false
        /// skips the original method, so the item stays out of the boat. The result is false only
        /// for an instrument that is unsold and not held; everything else returns true and runs
        /// normally.
        /// </summary>
        private static bool NoSubirSiEnTienda(object __instance)
        {
            InstrumentoItem item = __instance as InstrumentoItem;
            if (item == null)
            {
                // EnterBoat may be declared on a type other than the item itself, so the item
                // component is looked for on the same GameObject first.
                Component componente = __instance as Component;
                if (componente != null)
                {
                    item = componente.GetComponent<InstrumentoItem>();
                }
                // El cuerpo fisico va aparte: se busca el instrumento al que pertenece
                if (item == null && componente != null && componente.name.EndsWith(":ItemRigidbody"))
                {
                    // A separate physics body carries no InstrumentoItem. It is matched by
                    // comparing every instrument's itemRigidbodyC GameObject with this one, and
                    // this scan runs on each EnterBoat call on such a body.
                    foreach (InstrumentoItem otro in UnityEngine.Object.FindObjectsOfType<InstrumentoItem>())
                    {
                        if (otro.itemRigidbodyC != null && otro.itemRigidbodyC.gameObject == componente.gameObject)
                        {
                            item = otro;
                            break;
                        }
                    }
                }
            }
            if (item != null && !item.sold && item.held == null)
            {
                return false;
            }
            return true;
        }

        // Pasa los colores de los materiales a espacio gamma y quita el brillo metalico
        private static void AjustarColores(GameObject go)
        {
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material material in renderer.sharedMaterials)
                {
                    // Add returns false for a material already in the set, so each shared material
                    // is converted once per session even though several prefabs may use it.
                    if (material == null || !coloresArreglados.Add(material))
                        continue;
                    if (material.HasProperty("_Color"))
                    {
                        Color color = material.color;
                        // The RGB channels go from linear to gamma values and alpha is left as it
                        // is. For example, a channel of 0.5 becomes about 0.74 under the standard
                        // sRGB curve.
                        material.color = new Color(Mathf.LinearToGammaSpace(color.r), Mathf.LinearToGammaSpace(color.g), Mathf.LinearToGammaSpace(color.b), color.a);
                    }
                    if (material.HasProperty("_Metallic"))
                    {
                        // Metallic is set to 0 wherever the shader exposes it, whatever value it
                        // had before.
                        material.SetFloat("_Metallic", 0f);
                    }
                }
            }
        }

        private void Update()
        {
            // Checking for None first keeps the locate tool off by default.
            if (teclaLocalizar.Value != KeyCode.None && Input.GetKeyDown(teclaLocalizar.Value))
            {
                Localizar();
            }

            // Una vez por segundo: precios al dia y los instrumentos de tienda en su sitio
            if (Time.time >= proximaRevisionPrecios)
            {
                // The next pass is scheduled one second ahead, so the FindObjectsOfType scans
                // below run about once a second instead of every frame.
                proximaRevisionPrecios = Time.time + 1f;
                foreach (InstrumentoItem item in UnityEngine.Object.FindObjectsOfType<InstrumentoItem>())
                {
                    if (item.sold || item.Datos == null)
                        continue;
                    // Prices are rewritten every pass, so changing the test-price setting takes
                    // effect within a second without a reload.
                    item.value = Precio(item.Datos);
                    if (item.held == null && item.Datos.Puesto != null)
                    {
                        float distancia = Vector3.Distance(item.transform.position, item.Datos.Puesto.transform.position);
                        // Only small drifts are corrected. Under 0.05 the item already counts as
                        // in place. At 3 or more it counts as moved away, for example taken
                        // elsewhere, and is left alone.
                        if (distancia > 0.05f && distancia < 3f)
                        {
                            ColocarEnPuesto(item, item.Datos);
                        }
                    }
                }
                foreach (Instrumento ins in Todos)
                {
                    if (ins.Prefab != null && ins.Registrado)
                    {
                        // The prefab's value changes too, so new copies made from it get the
                        // current price.
                        ShipItem shipItem = ins.Prefab.GetComponent<ShipItem>();
                        if (shipItem != null)
                        {
                            shipItem.value = Precio(ins);
                        }
                    }
                }
            }

            // This runs every frame, but MoverPuesto returns at once unless a shop setting has
            // changed.
            foreach (Instrumento ins in Todos)
            {
                MoverPuesto(ins);
            }
        }

        private static int Precio(Instrumento ins)
        {
            // With test prices off, the instrument's own Precio is used, for example 450 for the
            // lute.
            if (!preciosDePrueba.Value)
            {
                return ins.Precio;
            }
            return 2;
        }

        /// <summary>
        /// The caller must make sure ins.Puesto is not null; this method reads it without checking.
        /// </summary>
        private static void ColocarEnPuesto(InstrumentoItem item, Instrumento ins)
        {
            Transform puesto = ins.Puesto.transform;
            Rigidbody cuerpo = item.itemRigidbodyC != null ? item.itemRigidbodyC.GetComponent<Rigidbody>() : null;
            // The offset from the item to its separate physics body is taken in the item's own
            // space before the item moves, so the body keeps the same offset afterwards. For
            // example, with the item and the post at identity rotation and the body 0.1 above the
            // item, a post at (5, 0, 0) puts the body at (5, 0.1, 0). Only the body's position is
            // changed, not its rotation.
            Vector3 desfase = cuerpo != null ? item.transform.InverseTransformPoint(cuerpo.transform.position) : Vector3.zero;
            item.transform.position = puesto.position;
            item.transform.rotation = puesto.rotation;
            if (cuerpo != null)
            {
                Vector3 posicion = item.transform.TransformPoint(desfase);
                // The body's speeds are cleared before it is moved, so it does not keep the
                // momentum it had before the snap.
                cuerpo.velocity = Vector3.zero;
                cuerpo.angularVelocity = Vector3.zero;
                // Both the Rigidbody position and its transform are set, so the new position holds
                // before the next physics step as well as for transform reads.
                cuerpo.position = posicion;
                cuerpo.transform.position = posicion;
            }
        }

        // Si han cambiado los ajustes de la tienda, mueve el puesto y lleva con el a los instrumentos sin vender
        private void MoverPuesto(Instrumento ins)
        {
            if (ins.Puesto == null)
            {
                return;
            }
            // The settings are taken as local coordinates under the shop root, the same space that
            // PonerEnTienda uses for the first placement.
            Vector3 posicion = new Vector3(ins.TiendaX.Value, ins.TiendaY.Value, ins.TiendaZ.Value);
            // The cached values are those written by PonerEnTienda or by the last move, so
            // unchanged settings cost only this comparison each frame.
            if (posicion == ins.UltimaPos && ins.TiendaGiro.Value == ins.UltimoGiro && ins.TiendaInclinacion.Value == ins.UltimaInclinacion)
            {
                return;
            }
            // The old world position is read before the move, so the search below finds items
            // still sitting at the previous spot.
            Vector3 anterior = ins.Puesto.transform.position;
            ins.Puesto.transform.localPosition = posicion;
            ins.Puesto.transform.localRotation = Quaternion.Euler(ins.TiendaInclinacion.Value, ins.TiendaGiro.Value, 0f);
            foreach (InstrumentoItem item in UnityEngine.Object.FindObjectsOfType<InstrumentoItem>())
            {
                if (item.Datos == ins && !item.sold && item.held == null)
                {
                    // A squared distance under 9 means within 3 units of the old spot, the same
                    // range used by the drift check in Update.
                    if ((item.transform.position - anterior).sqrMagnitude < 9f)
                    {
                        ColocarEnPuesto(item, ins);
                    }
                }
            }
            // The cache is updated only after the items have been moved; a setting that keeps the
            // same value does not trigger a move again.
            ins.UltimaPos = posicion;
            ins.UltimoGiro = ins.TiendaGiro.Value;
            ins.UltimaInclinacion = ins.TiendaInclinacion.Value;
        }

        // Escribe en el log donde esta lo que miras y los instrumentos de tienda cercanos
        private void Localizar()
        {
            // Without a main camera there is nothing to aim from, and even the list of nearby
            // items is skipped.
            Camera camara = Camera.main;
            if (camara == null)
            {
                return;
            }

            RaycastHit golpe;
            // Casts up to 20 units on all layers (-1) and ignores trigger colliders, so invisible
            // trigger volumes do not catch the ray.
            if (Physics.Raycast(camara.transform.position, camara.transform.forward, out golpe, 20f, -1, QueryTriggerInteraction.Ignore))
            {
                Transform raiz = golpe.transform.root;
                // The point is logged relative to the hit's root object, the same local space as
                // the shop X, Y and Z settings. The root's name and scene can be used as the shop
                // root and scene settings.
                Vector3 local = raiz.InverseTransformPoint(golpe.point);
                Logger.LogInfo("LOCALIZAR: escena '" + raiz.gameObject.scene.name
                    + "', raiz '" + raiz.name
                    + "', objeto '" + golpe.transform.name
                    + "', punto respecto a la raiz (" + local.x.ToString("F3") + ", " + local.y.ToString("F3") + ", " + local.z.ToString("F3")
                    + "), Y del mundo " + golpe.point.y.ToString("F3")
                    + ", escala de la raiz " + raiz.lossyScale.ToString("F2"));
            }
            else
            {
                Logger.LogInfo("LOCALIZAR: no estas mirando a nada cercano");
            }

            // Only unsold instruments that have a spawner and are within 15 units of the camera
            // are reported.
            foreach (InstrumentoItem item in UnityEngine.Object.FindObjectsOfType<InstrumentoItem>())
            {
                if (item.sold || item.Datos == null || item.Datos.Puesto == null)
                    continue;
                if (Vector3.Distance(item.transform.position, camara.transform.position) > 15f)
                    continue;

                // The bounds start as a zero-size box at the item's pivot, so the pivot is always
                // inside the logged range even when no renderer is found.
                Bounds dibujo = new Bounds(item.transform.position, Vector3.zero);
                foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>())
                {
                    dibujo.Encapsulate(renderer.bounds);
                }
                Rigidbody cuerpo = item.itemRigidbodyC != null ? item.itemRigidbodyC.GetComponent<Rigidbody>() : null;
                string fisicaY = cuerpo != null ? cuerpo.position.y.ToString("F3") : "-";
                // A kinematic body is reported as still and any other as free; without a body the
                // label is free too.
                string estado = cuerpo != null && cuerpo.isKinematic ? " (quieta)" : " (libre)";
                string padre = item.transform.parent != null ? item.transform.parent.name : "-";
                Logger.LogInfo("LOCALIZAR: " + item.Datos.Clave
                    + " en Y " + item.transform.position.y.ToString("F3")
                    + ", puesto en Y " + item.Datos.Puesto.transform.position.y.ToString("F3")
                    + ", su dibujo va de Y " + dibujo.min.y.ToString("F3")
                    + " a " + dibujo.max.y.ToString("F3")
                    + ", fisica en Y " + fisicaY
                    + estado
                    + ", padre '" + padre + "'");
            }
        }

        /// <summary>
        /// Scene names are compared exactly against each instrument's TiendaEscena setting.
        /// Comprobar handles scenes that were already loaded before registration.
        /// </summary>
        private void AlCargarEscena(Scene escena, LoadSceneMode modo)
        {
            foreach (Instrumento ins in Todos)
            {
                if (escena.name == ins.TiendaEscena.Value)
                {
                    StartCoroutine(PonerEnTienda(ins));
                }
            }
        }

        // Carga los prefabs y los sonidos de todos los instrumentos desde el paquete
        private void CargarPaquete()
        {
            // The bundle is expected in the plugin's own folder under the fixed name laud_bundle.
            string ruta = Path.Combine(Path.GetDirectoryName(Info.Location), "laud_bundle");
            if (!File.Exists(ruta))
            {
                Logger.LogError("No encuentro laud_bundle en: " + ruta);
                return;
            }
            AssetBundle paquete = AssetBundle.LoadFromFile(ruta);
            if (paquete == null)
            {
                Logger.LogError("No he podido abrir laud_bundle");
                return;
            }

            foreach (Instrumento ins in Todos)
            {
                // The asset name comes from NombrePrefab. A missing prefab leaves Prefab null, and
                // the instrument's sounds are not loaded.
                ins.Prefab = paquete.LoadAsset<GameObject>(ins.NombrePrefab);
                if (ins.Prefab == null)
                {
                    Logger.LogError("No encuentro el prefab '" + ins.NombrePrefab + "' dentro del paquete");
                    continue;
                }
                AjustarColores(ins.Prefab);

                // Clips matches Sonidos in length and order. A missing sound leaves null at that
                // index instead of shifting the later notes.
                ins.Clips = new AudioClip[ins.Sonidos.Length];
                int cargados = 0;
                for (int i = 0; i < ins.Sonidos.Length; i++)
                {
                    ins.Clips[i] = paquete.LoadAsset<AudioClip>(ins.Sonidos[i]);
                    if (ins.Clips[i] == null)
                    {
                        Logger.LogWarning("Falta el sonido '" + ins.Sonidos[i] + "'");
                    }
                    else
                    {
                        cargados++;
                    }
                }
                Logger.LogInfo(ins.Clave + ": sonidos cargados " + cargados + " de " + ins.Sonidos.Length);

                // Only instruments that list soft sounds get a ClipsSuaves array; for all others
                // it stays unset.
                if (ins.SonidosSuaves != null)
                {
                    ins.ClipsSuaves = new AudioClip[ins.SonidosSuaves.Length];
                    int suaves = 0;
                    for (int i = 0; i < ins.SonidosSuaves.Length; i++)
                    {
                        ins.ClipsSuaves[i] = paquete.LoadAsset<AudioClip>(ins.SonidosSuaves[i]);
                        if (ins.ClipsSuaves[i] != null)
                        {
                            suaves++;
                        }
                    }
                    Logger.LogInfo(ins.Clave + ": sonidos suaves cargados " + suaves + " de " + ins.SonidosSuaves.Length);
                }

                if (ins.SonidoFondo != null)
                {
                    // The background clip may be null after this; the log says which of the two
                    // happened.
                    ins.ClipFondo = paquete.LoadAsset<AudioClip>(ins.SonidoFondo);
                    Logger.LogInfo(ins.Clave + ": sonido de fondo " + (ins.ClipFondo != null ? "cargado" : "NO encontrado (" + ins.SonidoFondo + ")"));
                }
            }
        }

        // Espera al directorio, coloca las tiendas ya cargadas y avisa si otro mod ha ocupado nuestras posiciones
        private IEnumerator Comprobar()
        {
            // The directory is polled once a second. Nothing below runs until it exists, and by
            // then InsertarTodos has run from Awake or from the Start prefix.
            while (PrefabsDirectory.instance == null)
            {
                yield return new WaitForSeconds(1f);
            }
            // Hanging offsets are registered at this point, after insertion, because
            // RegistrarColgado only handles instruments whose Registrado is true.
            RegistrarColgado();
            foreach (Instrumento ins in Todos)
            {
                // Shop scenes that loaded before this point never raised sceneLoaded for a
                // registered instrument, so their spawners are started here. A second start for
                // the same instrument stops at the spawner-name check in PonerEnTienda.
                if (ins.Registrado && SceneManager.GetSceneByName(ins.TiendaEscena.Value).isLoaded)
                {
                    StartCoroutine(PonerEnTienda(ins));
                }
            }

            // The slot check waits until the game is playing, no longer loading and past its first
            // start, and then five more seconds, so that other mods have had time to write to the
            // directory.
            while (GameState.currentlyLoading || GameState.justStarted || !GameState.playing)
            {
                yield return new WaitForSeconds(1f);
            }
            yield return new WaitForSeconds(5f);

            foreach (Instrumento ins in Todos)
            {
                if (!ins.Registrado)
                    continue;
                // The length check comes first, so a directory that was later replaced by a
                // shorter array gives this warning and not an index error.
                if (PrefabsDirectory.instance.directory.Length <= ins.Indice || PrefabsDirectory.instance.directory[ins.Indice] != ins.Prefab)
                {
                    Logger.LogError("AVISO: otro mod ha pisado la posicion " + ins.Indice + " (" + ins.Clave + ")");
                }
            }
        }

        private void PrepararPrefab(Instrumento ins)
        {
            GameObject prefab = ins.Prefab;

            // Each prefab gets its own 3D source. Sustained instruments loop, and volume falls off
            // logarithmically between 2 and 60 units.
            AudioSource audio = prefab.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.loop = ins.Sostenido;
            audio.spatialBlend = 1f;
            audio.rolloffMode = AudioRolloffMode.Logarithmic;
            audio.minDistance = 2f;
            audio.maxDistance = 60f;

            InstrumentoItem item;
            // The item component is chosen by instrument reference. Any instrument that matches
            // none of these branches, the lute included, gets LaudItem.
            if (ins == Flauta)
            {
                item = prefab.AddComponent<FlautaItem>();
            }
            else if (ins == Nacaires)
            {
                item = prefab.AddComponent<NacairesItem>();
            }
            else if (ins == Zanfona)
            {
                item = prefab.AddComponent<ZanfonaItem>();
            }
            else if (ins == Violin)
            {
                item = prefab.AddComponent<ViolinItem>();
            }
            else if (ins == Kalimba)
            {
                item = prefab.AddComponent<KalimbaItem>();
            }
            else if (ins == Shamisen)
            {
                item = prefab.AddComponent<ShamisenItem>();
            }
            else if (ins == Piano)
            {
                item = prefab.AddComponent<PianoItem>();
                prefab.AddComponent<PianoTapas>();
            }
            else
            {
                item = prefab.AddComponent<LaudItem>();
            }

            // The hold distance comes from the instrument's bound setting, so it is read once
            // here, when the prefab is prepared.
            item.holdDistance = ins.ManoDistancia.Value;
            item.furniturePlaceHeight = ins.AlturaMueble;
            item.mass = ins.Masa;
            item.value = Precio(ins);
            // The item name is NombreObjeto, the same string RegistrarColgado passes to the
            // hanging add-on.
            item.name = ins.NombreObjeto;
            item.category = TransactionCategory.other;
            item.inventoryScale = 1f;
            item.floaterHeight = 1.6f;
            item.allowPlacingItems = true;
            item.big = ins == Piano;
            // The save index equals the directory slot, so a saved instrument and its directory
            // entry use the same number.
            prefab.AddComponent<SaveablePrefab>().prefabIndex = ins.Indice;
        }

        /// <summary>
        /// Runs from Awake and again from the Start prefix. Insertar leaves a slot that already
        /// holds the same prefab as it is, so running it twice does no harm.
        /// </summary>
        private static void InsertarTodos(PrefabsDirectory directorio)
        {
            foreach (Instrumento ins in Todos)
            {
                if (ins.Prefab != null)
                {
                    Insertar(directorio, ins);
                }
            }
        }

        // Mete el prefab en su posicion del directorio, agrandandolo si hace falta, sin pisar a nadie
        private static void Insertar(PrefabsDirectory directorio, Instrumento ins)
        {
            int indice = ins.Indice;
            // An occupied slot is never overwritten. If it holds this same prefab, nothing
            // changes. If it holds another object, an error is logged, Registrado stays false, and
            // the shop and hanging steps do nothing for this instrument.
            if (indice < directorio.directory.Length && directorio.directory[indice] != null)
            {
                if (directorio.directory[indice] != ins.Prefab)
                {
                    Log.LogError("La posicion " + indice + " ya esta ocupada por otro objeto: no registro " + ins.Clave + " para no pisarlo");
                }
                return;
            }
            // The new array is at least Indice + 1 long. For example, a directory of 500 entries
            // and Indice 20391 give an array of 20392 entries, with every new slot null except the
            // last.
            GameObject[] nuevo = new GameObject[Mathf.Max(directorio.directory.Length, indice + 1)];
            // Existing entries are copied to the same indexes, and the field is then replaced by
            // the new array.
            directorio.directory.CopyTo(nuevo, 0);
            nuevo[indice] = ins.Prefab;
            directorio.directory = nuevo;
            // Registrado is set only after the prefab is in the directory; the shop, hanging,
            // price and slot checks all depend on it.
            ins.Registrado = true;
            Log.LogInfo(ins.Clave + " registrado en la posicion " + indice);
        }

        // Registra en HooksHangMore (si esta) como se cuelga cada instrumento
        private void RegistrarColgado()
        {
            // All reflection work is inside one try, so any failure is logged as a warning and the
            // hanging setup is skipped without stopping the coroutine.
            try
            {
                Type tipoPlugin = null;
                // Each loaded assembly is asked for the plugin type by full name, and the search
                // stops at the first match.
                foreach (Assembly ensamblado in AppDomain.CurrentDomain.GetAssemblies())
                {
                    tipoPlugin = ensamblado.GetType("HooksHangMore.HHM_Plugin");
                    if (tipoPlugin != null)
                    {
                        break;
                    }
                }
                if (tipoPlugin == null)
                {
                    Logger.LogInfo("COLGAR: HooksHangMore no esta instalado, los instrumentos no se podran colgar");
                    return;
                }

                foreach (Assembly ensamblado in AppDomain.CurrentDomain.GetAssemblies())
                {
                    TipoAttachable = ensamblado.GetType("HooksHangMore.AttachableItem");
                    if (TipoAttachable != null)
                    {
                        break;
                    }
                }
                // The two property handles are looked up only when the attachable type is found.
                // They are stored in the public static fields for other code to use.
                if (TipoAttachable != null)
                {
                    PropPosicionColgado = TipoAttachable.GetProperty("PositionOffset", BindingFlags.Instance | BindingFlags.Public);
                    PropGiroColgado = TipoAttachable.GetProperty("RotationOffset", BindingFlags.Instance | BindingFlags.Public);
                }

                // Only a public static AddAttachedOffset is looked for, and it is called with the
                // item name, a position and a rotation.
                MethodInfo anadir = tipoPlugin.GetMethod("AddAttachedOffset", BindingFlags.Static | BindingFlags.Public);
                if (anadir == null)
                {
                    Logger.LogWarning("COLGAR: esta version de HooksHangMore no tiene AddAttachedOffset");
                    return;
                }

                foreach (Instrumento ins in Todos)
                {
                    // Only registered instruments with Colgable set are registered for hanging,
                    // each with its offsets read from its Colg settings.
                    if (ins.Registrado && ins.Colgable)
                    {
                        Vector3 posicion = new Vector3(ins.ColgPosX.Value, ins.ColgPosY.Value, ins.ColgPosZ.Value);
                        Vector3 giro = new Vector3(ins.ColgRotX.Value, ins.ColgRotY.Value, ins.ColgRotZ.Value);
                        object resultado = anadir.Invoke(null, new object[] { ins.NombreObjeto, posicion, giro });
                        Logger.LogInfo("COLGAR: AddAttachedOffset('" + ins.NombreObjeto + "') -> " + (resultado != null ? resultado.ToString() : null));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("COLGAR: no se pudo registrar el colgado: " + ex.Message);
            }
        }

        // Crea en la isla de la tienda el puesto que hace aparecer el instrumento a la venta
        private IEnumerator PonerEnTienda(Instrumento ins)
        {
            // The wait is for directory registration. Until Registrado is true, the spawner would
            // point at a prefab the directory does not hold.
            while (!ins.Registrado)
            {
                yield return new WaitForSeconds(1f);
            }

            GameObject raiz = null;
            // Up to 30 tries, one second apart, because the root object may appear after the scene
            // is reported as loaded.
            for (int i = 0; i < 30; i++)
            {
                Scene escena = SceneManager.GetSceneByName(ins.TiendaEscena.Value);
                if (escena.isLoaded)
                {
                    foreach (GameObject objeto in escena.GetRootGameObjects())
                    {
                        if (objeto.name == ins.TiendaRaiz.Value)
                        {
                            raiz = objeto;
                            break;
                        }
                    }
                }
                if (raiz == null)
                {
                    // As a fallback the root is looked up by name anywhere. If the configured
                    // scene is loaded, a match from a different scene is rejected; if that scene
                    // is not loaded, any match is accepted.
                    raiz = GameObject.Find(ins.TiendaRaiz.Value);
                    if (raiz != null && raiz.scene.name != ins.TiendaEscena.Value && escena.isLoaded)
                    {
                        raiz = null;
                    }
                }
                if (raiz != null)
                {
                    break;
                }
                yield return new WaitForSeconds(1f);
            }

            if (raiz == null)
            {
                Logger.LogError("TIENDA: no encuentro " + ins.TiendaRaiz.Value);
                yield break;
            }

            string nombre = ins.Clave + " spawner";
            // The spawner name is unique per instrument, so a second coroutine for the same root,
            // from sceneLoaded and from Comprobar, ends here without creating a duplicate.
            if (raiz.transform.Find(nombre) != null)
            {
                yield break;
            }

            GameObject puesto = new GameObject(nombre);
            // The spawner becomes a child of the root, and its position and rotation are local to
            // that root, matching the values the locate tool logs.
            puesto.transform.parent = raiz.transform;
            puesto.transform.localPosition = new Vector3(ins.TiendaX.Value, ins.TiendaY.Value, ins.TiendaZ.Value);
            puesto.transform.localRotation = Quaternion.Euler(ins.TiendaInclinacion.Value, ins.TiendaGiro.Value, 0f);
            ins.Puesto = puesto;
            // The cache is set from the same settings, so MoverPuesto sees no change and does not
            // move the new spawner again.
            ins.UltimaPos = puesto.transform.localPosition;
            ins.UltimoGiro = ins.TiendaGiro.Value;
            ins.UltimaInclinacion = ins.TiendaInclinacion.Value;
            // The spawner shows the prefab's mesh, taken from the prefab root's MeshFilter, so
            // this line needs that component on the root.
            puesto.AddComponent<MeshFilter>().sharedMesh = ins.Prefab.GetComponent<MeshFilter>().sharedMesh;
            puesto.AddComponent<MeshRenderer>();
            // ShopItemSpawner makes the sale items from this prefab. Those items are the unsold
            // instruments that Update and MoverPuesto keep on this spawner.
            puesto.AddComponent<ShopItemSpawner>().itemPrefab = ins.Prefab;
            Logger.LogInfo("TIENDA: spawner de " + ins.Clave + " creado en " + ins.TiendaRaiz.Value);
        }

        [HarmonyPatch(typeof(PrefabsDirectory), "Start")]
        private static class ParcheDirectorio
        {
            /// <summary>
            /// As a prefix, this runs before the directory's own Start, so Start already sees the
            /// grown array with the instruments in their slots.
            /// </summary>
            private static void Prefix(PrefabsDirectory __instance)
            {
                InsertarTodos(__instance);
            }
        }
    }
}
