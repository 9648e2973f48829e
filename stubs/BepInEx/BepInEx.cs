// Stand-in for the BepInEx mod loader: plug-in attribute and base class, cfg files, log sources, and the Chainloader that loads plug-ins from a folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    // Info, Logger and Config come from the [BepInPlugin] attribute, before Awake runs.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin datos = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = datos, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(datos.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, datos.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info }

    public static class Logger
    {
        // Every line of every source, as the console shows it.
        public static event Action<string> MessageLogged;

        internal static void Write(LogLevel level, string source, object data)
        {
            string linea = "[" + level.ToString().PadRight(7) + ":" + source.PadLeft(10) + "] " + data;
            Console.WriteLine(linea);
            MessageLogged?.Invoke(linea);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Logger.Write(LogLevel.Info, SourceName, data);
        public void LogWarning(object data) => Logger.Write(LogLevel.Warning, SourceName, data);
        public void LogError(object data) => Logger.Write(LogLevel.Error, SourceName, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract string GetSerializedValue();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile archivo;
        T valor;

        public T Value
        {
            get => valor;
            set
            {
                if (EqualityComparer<T>.Default.Equals(valor, value)) return;
                valor = value;
                if (archivo.SaveOnConfigSet) archivo.Save();
            }
        }

        internal void Poner(T v) => valor = v;
        public override string GetSerializedValue() => Convert.ToString(valor, CultureInfo.InvariantCulture);
    }

    // A plain cfg text: "[Section]" lines, "## description", then "key = value".
    public class ConfigFile
    {
        readonly string ruta;
        readonly List<ConfigEntryBase> entradas = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> leidos = new Dictionary<(string, string), string>();

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ruta = configPath;
            if (File.Exists(ruta))
            {
                string seccion = "";
                foreach (string bruta in File.ReadAllLines(ruta))
                {
                    string linea = bruta.Trim();
                    if (linea.StartsWith("[") && linea.EndsWith("]")) seccion = linea.Substring(1, linea.Length - 2);
                    else if (!linea.StartsWith("#") && linea.Contains('='))
                    {
                        int i = linea.IndexOf('=');
                        leidos[(seccion, linea.Substring(0, i).Trim())] = linea.Substring(i + 1).Trim();
                    }
                }
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entrada = new ConfigEntry<T> { archivo = this, Section = section, Key = key, Description = configDescription };
            entrada.Poner(leidos.TryGetValue((section, key), out string texto) && Leer(texto, out T v) ? v : defaultValue);
            entradas.RemoveAll(e => e.Section == section && e.Key == key);
            entradas.Add(entrada);
            if (SaveOnConfigSet) Save();
            return entrada;
        }

        static bool Leer<T>(string texto, out T valor)
        {
            try
            {
                object o = typeof(T).IsEnum ? Enum.Parse(typeof(T), texto, true) : Convert.ChangeType(texto, typeof(T), CultureInfo.InvariantCulture);
                valor = (T)o;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException || ex is OverflowException)
            {
                valor = default;
                return false;
            }
        }

        // Bound entries, and the values read from the file that nothing bound, stay in the file.
        public void Save()
        {
            var texto = new StringBuilder();
            var claves = entradas.Select(e => (e.Section, e.Key)).ToHashSet();
            foreach (string seccion in entradas.Select(e => e.Section).Concat(leidos.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                texto.Append('[').Append(seccion).Append("]\n\n");
                foreach (ConfigEntryBase e in entradas.Where(e => e.Section == seccion).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    texto.Append("## ").Append(e.Description?.Description).Append('\n').Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
                foreach (var suelto in leidos.Where(l => l.Key.Item1 == seccion && !claves.Contains(l.Key)))
                {
                    texto.Append(suelto.Key.Item2).Append(" = ").Append(suelto.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ruta)));
            File.WriteAllText(ruta, texto.ToString());
        }
    }
}

namespace BepInEx.Bootstrap
{
    // The host's loader: the [BepInPlugin] plug-ins of a folder's assemblies, on one object.
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        public static void Start(string pluginFolder)
        {
            Application.logMessageReceived += (mensaje, pila, tipo) => Logger.Write(
                tipo == LogType.Log ? LogLevel.Info : tipo == LogType.Warning ? LogLevel.Warning : LogLevel.Error, "Unity Log", mensaje);
            Plugins.Clear();
            ManagerObject = new GameObject("BepInEx_Manager");
            foreach (string dll in Directory.GetFiles(pluginFolder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                foreach (Type tipo in Tipos(dll))
                {
                    if (tipo.IsSubclassOf(typeof(BaseUnityPlugin)) && !tipo.IsAbstract && tipo.IsDefined(typeof(BepInPlugin)))
                    {
                        Plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(tipo));
                    }
                }
            }
        }

        // An assembly that the host already has under that name is used as it is.
        static Type[] Tipos(string dll)
        {
            try
            {
                Assembly ensamblado;
                try { ensamblado = Assembly.Load(AssemblyName.GetAssemblyName(dll)); }
                catch (FileNotFoundException) { ensamblado = Assembly.LoadFrom(dll); }
                return ensamblado.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToArray();
            }
            catch (Exception ex) when (ex is BadImageFormatException || ex is FileLoadException)
            {
                return new Type[0];
            }
        }
    }
}
