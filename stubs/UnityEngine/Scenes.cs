// Stand-in for the Unity engine's scenes and asset bundles: a host loads a named scene, and a bundle is read from the plain placeholder text format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        readonly Mundo.Escena datos;

        internal Scene(Mundo.Escena datos) { this.datos = datos; }

        public string name => datos?.nombre;
        public bool isLoaded => datos != null && datos.cargada;

        public GameObject[] GetRootGameObjects()
        {
            Mundo.Escena d = datos;
            return Mundo.Objetos().Where(o => o.transform.parent == null && o.escena == d && d != null).ToArray();
        }
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static void Reiniciar() => sceneLoaded = null;

        public static Scene GetSceneByName(string name) => new Scene(Mundo.escenas.FirstOrDefault(e => e.nombre == name));

        // What only a host calls: a scene made by build, whose new objects belong to it; once it
        // is built, sceneLoaded fires.
        public static Scene LoadScene(string sceneName, Action build)
        {
            var escena = new Mundo.Escena { nombre = sceneName };
            Mundo.escenas.Add(escena);
            Mundo.Escena activa = Mundo.EscenaActiva;
            Mundo.EscenaActiva = escena;
            try { build(); }
            finally { Mundo.EscenaActiva = activa; }
            escena.cargada = true;
            // Here sceneLoaded fires at once, before LoadScene returns, and always reports
            // Additive while earlier scenes stay loaded. Unity's LoadScene finishes loading in the
            // next frame, and its default Single mode unloads the other scenes.
            sceneLoaded?.Invoke(new Scene(escena), LoadSceneMode.Additive);
            return new Scene(escena);
        }
    }
}

namespace UnityEngine
{
    // The placeholder bundle is plain text, one asset or piece a line:
    //   clip <name> <seconds>
    //   object <path> <x,y,z> <turn x,y,z> [mesh <cx,cy,cz,sx,sy,sz>] [renderer] [collider]
    // A path's first name is the prefab; the others are pieces under it.
    public class AssetBundle : Object
    {
        readonly Dictionary<string, Object> recursos = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var paquete = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string linea in File.ReadAllLines(path))
            {
                string[] p = linea.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0 || p[0].StartsWith("#")) continue;
                if (p[0] == "clip") paquete.recursos[p[1]] = new AudioClip { name = p[1], length = Num(p[2]) };
                else if (p[0] == "object") paquete.Pieza(p);
                else return null;
            }
            return paquete;
        }

        static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static float[] Nums(string s) => s.Split(',').Select(Num).ToArray();

        void Pieza(string[] p)
        {
            string[] ruta = p[1].Split('/');
            GameObject go = GameObject.Recurso(ruta[ruta.Length - 1]);
            if (ruta.Length == 1) recursos[ruta[0]] = go;
            else
            {
                Transform prefab = ((GameObject)recursos[ruta[0]]).transform;
                go.transform.SetParent(ruta.Length == 2 ? prefab : prefab.Find(string.Join("/", ruta, 1, ruta.Length - 2)), false);
            }
            float[] pos = Nums(p[2]), giro = Nums(p[3]);
            go.transform.localPosition = new Vector3(pos[0], pos[1], pos[2]);
            go.transform.localRotation = Quaternion.Euler(giro[0], giro[1], giro[2]);
            Bounds caja = default;
            for (int i = 4; i < p.Length; i++)
            {
                if (p[i] == "mesh")
                {
                    float[] m = Nums(p[++i]);
                    caja = new Bounds(new Vector3(m[0], m[1], m[2]), new Vector3(m[3], m[4], m[5]));
                    go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name, bounds = caja };
                }
                else if (p[i] == "renderer")
                {
                    go.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material("blank", "_Color", "_Metallic") };
                }
                else if (p[i] == "collider")
                {
                    BoxCollider c = go.AddComponent<BoxCollider>();
                    c.center = caja.center;
                    c.size = caja.size;
                }
            }
        }

        public T LoadAsset<T>(string name) where T : Object =>
            recursos.TryGetValue(name, out Object o) ? o as T : null;
    }
}
