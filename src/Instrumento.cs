using System;
using BepInEx.Configuration;
using UnityEngine;

namespace LaudMod {
    // ---------------------------------------------------------------
    // Datos de un instrumento.
    // ---------------------------------------------------------------
    public class Instrumento {
        public string Clave;                 // "nacaires", "kalimba", "shamisen"
        public string NombrePrefab;          // prefab en el bundle
        public string NombreObjeto;          // nombre del objeto

        // Cada instrumento lleva su propio bloque de opciones en el fichero de configuración:
        // el del Nacaires se queda como está (Prefijo vacío) y los demás llevan el suyo.
        public string Prefijo;

        public int Indice;

        public int Precio;
        public float Masa;
        public float AlturaMueble;
        public bool Sostenido;
        public string[] Sonidos;                   // nombre del clip por nota, golpe normal
        public string[] SonidosSuaves;             // nombre del clip por nota, golpe suave
        public float[] Desvios;             // semitonos por nota (null si suena con su propio tono)
        public string SonidoFondo;           // clip del drone (null si no lo tiene)
        public string[] NombresNotas;
        public KeyCode[] TeclasDefecto;

        public float[] DefTocar;     // en la mano, colocándolo para tocar (distancia, altura, lateral, giroX, giroY, giroZ)
        public float[] DefMano;      // en la mano, de serie (distancia, altura, giroX, giroY, giroZ)
        public string DefEscena;         // escena de la tienda        (string.Empty = la de serie)
        public string DefRaiz;           // objeto raíz de la isla     (string.Empty = la de serie)
        public float[] DefTienda;    // posición en la tienda (x, y, z, giro, inclinación)
        public float[] DefColgado;   // en el gancho (x, y, z, giroX, giroY, giroZ)

        // Valores antiguos, que muchos ya llevan escritos en el fichero de configuración
        public float[] DefTocarViejo;
        /// <summary>
        /// Compared in Atar with what the internal file holds. On a match within 0.001 the whole
        /// set is moved to DefTocar or DefMano; any other values are left alone.
        /// </summary>
        public float[] DefManoViejo;

        // ---- Configuración (la rellena Atar) ----
        public ConfigEntry<KeyCode>[] Teclas;
        public ConfigEntry<float> Volumen;
        public ConfigEntry<float> VolumenFondo;

        public ConfigEntry<float> TocarDistancia, TocarAltura, TocarLateral;
        public ConfigEntry<float> TocarGiroX, TocarGiroY, TocarGiroZ;
        public ConfigEntry<float> ManoDistancia, ManoAltura;
        public ConfigEntry<float> ReposoGiroX, ReposoGiroY, ReposoGiroZ;

        public ConfigEntry<string> TiendaEscena;
        public ConfigEntry<string> TiendaRaiz;
        public ConfigEntry<float> TiendaX, TiendaY, TiendaZ;
        public ConfigEntry<float> TiendaGiro, TiendaInclinacion;

        public ConfigEntry<float> ColgPosX, ColgPosY, ColgPosZ;
        public ConfigEntry<float> ColgRotX, ColgRotY, ColgRotZ;

        /// <summary>
        /// Si se cuelga de un gancho con el mod HooksHangMore.
        /// </summary>
        public bool Colgable = true;

        // ---- Estado en tiempo de ejecución ----
        public AudioClip[] Clips = new AudioClip[0];
        public AudioClip[] ClipsSuaves = new AudioClip[0];   // los mismos sonidos tocados suave, para variar
        public AudioClip ClipFondo;
        public GameObject Prefab;
        public bool Registrado;
        public GameObject Puesto;      // la copia que está en tienda

        // Último sitio donde estuvo, para saber cuándo se mueve y guardarlo otra vez.
        public Vector3 UltimaPos;
        public float UltimoGiro;
        public float UltimaInclinacion;

        // Lo configurable con la medida del instrumento. Se reescribe en el fichero interno si
        // sigue con esos valores, así que el que ya tuviera uno distinto no se toca.
        static bool Iguales(float[] a, float[] b)
        {
            // A null array or a length mismatch counts as different, so an old set left null never
            // triggers the rewrite. The 0.001 tolerance allows for small float differences.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (Mathf.Abs(a[i] - b[i]) > 0.001f) return false;
            return true;
        }

        /// <summary>
        /// Turns a note name into "English (solfège)": "HighCSharp" gives "High C# (Do# alto)", and
        /// "LowE" gives "E (Mi)" because the Low prefix is dropped without a mark.
        /// </summary>
        static string NombreBonito(string nota)
        {
            string nombre = nota;
            bool alto = false;
            if (nombre.StartsWith("High")) { alto = true; nombre = nombre.Substring(4); }
            else if (nombre.StartsWith("Low")) { nombre = nombre.Substring(3); }
            bool sostenido = nombre.EndsWith("Sharp");
            if (sostenido) nombre = nombre.Substring(0, nombre.Length - 5);

            string[] letras = { "C", "D", "E", "F", "G", "A", "B" };
            string[] silabas = { "Do", "Re", "Mi", "Fa", "Sol", "La", "Si" };
            int i = Array.IndexOf(letras, nombre);
            // Anything that is not one of the seven letters after stripping comes back unchanged.
            if (i < 0) return nota;

            string ingles = (alto ? "High " : "") + letras[i] + (sostenido ? "#" : "");
            string espanol = silabas[i] + (sostenido ? "#" : "") + (alto ? " alto" : "");
            return ingles + " (" + espanol + ")";
        }

        /// <summary>
        /// Prefix and section are joined with no separator, so an empty Prefijo yields the bare
        /// section name, e.g. "Keys".
        /// </summary>
        string Sec(string seccion) { return Prefijo + seccion; }

        /// <summary>
        /// Las opciones que se reparten entre los dos ficheros, el de configuración y el interno.
        /// Cada bloque lleva delante el nombre del instrumento: el Nacaires se queda como estaba
        /// y el Kalimba, el Shamisén y el resto tienen las suyas aparte, empezando por los valores
        /// de tocarlo bien. Lo que ya esté puesto a mano en el fichero interno no se toca.
        /// </summary>
        public void Atar(ConfigFile publico, ConfigFile interno)
        {
            // There is one key per clip name. NombresNotas and TeclasDefecto must have at least
            // Sonidos.Length entries or the loop throws.
            Teclas = new ConfigEntry<KeyCode>[Sonidos.Length];
            for (int i = 0; i < Sonidos.Length; i++)
            {
                // Order counts down from 100 so that Note 1 is listed above Note 2, and so on, in
                // ConfigurationManager.
                var datos = new ConfigurationManagerAttributes
                {
                    DispName = "Note " + (i + 1) + ": " + NombreBonito(NombresNotas[i]),
                    Order = 100 - i,
                };
                // The key name carries the note number and name. Renaming or reordering notes
                // creates a new entry, and the player's old binding is no longer read.
                Teclas[i] = publico.Bind(Sec("Keys"), "Note" + (i + 1) + "_" + NombresNotas[i],
                    TeclasDefecto[i], new ConfigDescription(
                        "Key for note " + (i + 1) + " (" + NombresNotas[i] +
                        "). Examples: Alpha6, Y, Z, Keypad1, F5", null, datos));
            }
            Volumen = publico.Bind(Sec("Sound"), "Volume", 1f, "Volume (0 to 1)");
            // Without a drone clip, VolumenFondo stays null and readers must check it.
            if (SonidoFondo != null)
                VolumenFondo = publico.Bind(Sec("Sound"), "DroneVolume", 0.6f,
                    "Volume of the drone that plays in the background while you play (0 to 1)");

            // Pose, shop and hook values go to the internal file, not the public one.
            TocarDistancia = interno.Bind(Sec("Posicion al tocar"), "Distancia", DefTocar[0], "Distancia a la camara en modo tocar");
            TocarAltura = interno.Bind(Sec("Posicion al tocar"), "Altura", DefTocar[1], "Altura respecto a la posicion normal en modo tocar");
            TocarLateral = interno.Bind(Sec("Posicion al tocar"), "Lateral", DefTocar[2], "Desplazamiento a la derecha (negativo = izquierda)");
            TocarGiroX = interno.Bind(Sec("Posicion al tocar"), "GiroX", DefTocar[3], "Giro en grados, eje X");
            TocarGiroY = interno.Bind(Sec("Posicion al tocar"), "GiroY", DefTocar[4], "Giro en grados, eje Y");
            TocarGiroZ = interno.Bind(Sec("Posicion al tocar"), "GiroZ", DefTocar[5], "Giro en grados, eje Z");
            ManoDistancia = interno.Bind(Sec("Posicion en la mano"), "Distancia", DefMano[0], "Distancia a la camara al llevarlo en la mano (menor = mas cerca de ti)");
            ManoAltura = interno.Bind(Sec("Posicion en la mano"), "Altura", DefMano[1], "Altura respecto a la posicion normal al llevarlo en la mano");
            ReposoGiroX = interno.Bind(Sec("Posicion en la mano"), "GiroX", DefMano[2], "Giro en grados al llevarlo en la mano, eje X");
            ReposoGiroY = interno.Bind(Sec("Posicion en la mano"), "GiroY", DefMano[3], "Giro en grados al llevarlo en la mano, eje Y");
            ReposoGiroZ = interno.Bind(Sec("Posicion en la mano"), "GiroZ", DefMano[4], "Giro en grados al llevarlo en la mano, eje Z");

            // This runs after Bind, so the values checked are what the file already held. A set is
            // replaced only if it matches the old defaults as a whole; one edited value keeps the
            // whole set. DefTocarViejo needs six entries and DefManoViejo five to ever match.
            if (Iguales(new[] { TocarDistancia.Value, TocarAltura.Value, TocarLateral.Value,
                                TocarGiroX.Value, TocarGiroY.Value, TocarGiroZ.Value }, DefTocarViejo))
            {
                TocarDistancia.Value = DefTocar[0]; TocarAltura.Value = DefTocar[1]; TocarLateral.Value = DefTocar[2];
                TocarGiroX.Value = DefTocar[3]; TocarGiroY.Value = DefTocar[4]; TocarGiroZ.Value = DefTocar[5];
            }
            if (Iguales(new[] { ManoDistancia.Value, ManoAltura.Value, ReposoGiroX.Value, ReposoGiroY.Value, ReposoGiroZ.Value }, DefManoViejo))
            {
                ManoDistancia.Value = DefMano[0]; ManoAltura.Value = DefMano[1];
                ReposoGiroX.Value = DefMano[2]; ReposoGiroY.Value = DefMano[3]; ReposoGiroZ.Value = DefMano[4];
            }

            TiendaEscena = interno.Bind(Sec("Tienda"), "Escena", DefEscena,
                "Escena (isla) de la tienda. Se aplica al reiniciar el juego");
            TiendaRaiz = interno.Bind(Sec("Tienda"), "Raiz", DefRaiz,
                "Objeto raiz de la isla donde se coloca. Se aplica al reiniciar el juego");
            TiendaX = interno.Bind(Sec("Tienda"), "PosicionX", DefTienda[0], "Posicion X en la tienda");
            TiendaY = interno.Bind(Sec("Tienda"), "PosicionY", DefTienda[1], "Posicion Y en la tienda");
            TiendaZ = interno.Bind(Sec("Tienda"), "PosicionZ", DefTienda[2], "Posicion Z en la tienda");
            TiendaGiro = interno.Bind(Sec("Tienda"), "Giro", DefTienda[3], "Giro en la tienda, en grados");
            TiendaInclinacion = interno.Bind(Sec("Tienda"), "Inclinacion", DefTienda[4], "Inclinacion en la tienda, en grados (90 = tumbado)");

            // Non-hangable instruments leave the Colg* entries null. ExtraLateUpdate checks
            // Colgable before reading them.
            if (!Colgable) return;
            ColgPosX = interno.Bind(Sec("Colgar en gancho"), "PosicionX", DefColgado[0], "Desplazamiento X respecto al gancho (mod HooksHangMore)");
            ColgPosY = interno.Bind(Sec("Colgar en gancho"), "PosicionY", DefColgado[1], "Desplazamiento Y respecto al gancho");
            ColgPosZ = interno.Bind(Sec("Colgar en gancho"), "PosicionZ", DefColgado[2], "Desplazamiento Z respecto al gancho");
            ColgRotX = interno.Bind(Sec("Colgar en gancho"), "GiroX", DefColgado[3], "Giro en grados, eje X");
            ColgRotY = interno.Bind(Sec("Colgar en gancho"), "GiroY", DefColgado[4], "Giro en grados, eje Y");
            ColgRotZ = interno.Bind(Sec("Colgar en gancho"), "GiroZ", DefColgado[5], "Giro en grados, eje Z");
        }
    }

    // Solo para que BepInEx.ConfigurationManager pueda poner nombre en la tabla de teclas.
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// ConfigurationManager picks these fields up by name, so they must stay DispName and
        /// Order.
        /// </summary>
        public string DispName;
        public int? Order;
    }
}
