using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LaudMod.Example
{
    // The game's part, on the stand-ins: the world, the loader, frames, and the player's actions.
    public class GameHost
    {
        public const float Frame = 1f / 60f;

        static GameHost current;
        static GameHost() => BepInEx.Logging.Logger.MessageLogged += line => current?.Log.Add(line);

        public readonly List<string> Log = new List<string>();
        public readonly GameObject Camera;
        public readonly GameObject Player;
        readonly ItemHolder hand;
        ShipItem inHand;

        // Plug-ins come from pluginFolder (the host's own folder if not given), settings from
        // configFolder (BepInEx/config under the working folder if not given).
        public GameHost(string pluginFolder = null, string configFolder = null)
        {
            current = this;
            PlayerLoop.Reset();
            GameState.currentlyLoading = false;
            GameState.justStarted = false;
            GameState.playing = false;
            Paths.ConfigPath = configFolder ?? Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");

            Camera = new GameObject("Main Camera");
            Camera.AddComponent<Camera>();
            hand = Camera.AddComponent<ItemHolder>();
            Player = new GameObject("player");
            Player.AddComponent<OVRPlayerController>();

            Chainloader.Start(pluginFolder ?? AppContext.BaseDirectory);
            new GameObject("PrefabsDirectory").AddComponent<PrefabsDirectory>().directory = new GameObject[300];
            Wait(Frame);
            GameState.playing = true;
        }

        void Say(string text)
        {
            Console.WriteLine(text);
            Log.Add(text);
        }

        public void Wait(float seconds)
        {
            for (int i = 0, n = Math.Max(1, (int)Math.Round(seconds / Frame)); i < n; i++)
            {
                PlayerLoop.Step(Frame);
            }
        }

        // An object by its name in the world, or a piece by its path under it.
        public GameObject Find(string path)
        {
            GameObject go = GameObject.Find(path);
            for (int i = path.IndexOf('/'); go == null && i > 0; i = path.IndexOf('/', i + 1))
            {
                Transform piece = GameObject.Find(path.Substring(0, i))?.transform.Find(path.Substring(i + 1));
                go = piece != null ? piece.gameObject : null;
            }
            return go;
        }

        static Vector3 Centre(GameObject go)
        {
            Renderer r = go.GetComponent<Renderer>();
            return r != null ? r.bounds.center : go.transform.position;
        }

        static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        public void Run(string line)
        {
            line = line.Trim();
            if (line == "" || line.StartsWith("#")) return;
            Console.WriteLine("> " + line);
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string verb = words[0];
            string rest = line.Substring(verb.Length).Trim();
            try
            {
                if (verb == "scene" && rest.Contains('|'))
                {
                    string root = rest.Substring(rest.IndexOf('|') + 1).Trim();
                    SceneManager.LoadScene(rest.Substring(0, rest.IndexOf('|')).Trim(), () =>
                    {
                        BoxCollider ground = new GameObject(root).AddComponent<BoxCollider>();
                        ground.center = new Vector3(0f, -0.5f, 0f);
                        ground.size = new Vector3(2000f, 1f, 2000f);
                    });
                }
                else if (verb == "wait") Wait(Number(rest));
                else if (verb == "key" || verb == "unkey" || verb == "tap")
                {
                    KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), rest, true);
                    Input.SetKey(key, verb != "unkey");
                    if (verb == "tap")
                    {
                        Wait(Frame);
                        Input.SetKey(key, false);
                    }
                }
                else if (verb == "drop")
                {
                    if (inHand != null) inHand.held = null;
                    inHand = null;
                }
                else if (verb == "look") Look(words);
                else if (verb == "set") Set(words);
                else if (verb == "move" || verb == "hang")
                {
                    int n = words.Length;
                    Vector3 point = new Vector3(Number(words[n - 3]), Number(words[n - 2]), Number(words[n - 1]));
                    GameObject go = Needed(string.Join(" ", words, 1, n - 4));
                    if (go == null) return;
                    if (verb == "move") Move(go, point);
                    else Hang(go, point);
                }
                else
                {
                    GameObject go = Needed(rest);
                    if (go == null) return;
                    ShipItem item = go.GetComponent<ShipItem>();
                    if (verb == "show") Show(go, item);
                    else if (item == null) Say("not an item: " + rest);
                    else if (verb == "buy")
                    {
                        item.sold = true;
                        item.OnBuy();
                    }
                    else if (verb == "hold")
                    {
                        if (inHand != null) inHand.held = null;
                        inHand = item;
                        item.held = hand;
                    }
                    else if (verb == "boat")
                    {
                        item.EnterBoat();
                        if (item.itemRigidbodyC != null) item.itemRigidbodyC.EnterBoat();
                    }
                    else Say("cannot read: " + line);
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException)
            {
                Say("cannot read: " + line);
            }
        }

        GameObject Needed(string path)
        {
            GameObject go = Find(path);
            if (go == null) Say("cannot find: " + path);
            return go;
        }

        // A plug-in setting changed while playing, as the in-game settings window does:
        // set <instrument> <setting> <value>, the setting by its name in Instrumento (TiendaX, Volumen...).
        void Set(string[] words)
        {
            string name = string.Join(" ", words, 1, words.Length - 3);
            Instrumento ins = LaudPlugin.Todos.FirstOrDefault(i => i.NombreObjeto == name);
            object entry = ins != null ? typeof(Instrumento).GetField(words[words.Length - 2])?.GetValue(ins) : null;
            if (entry == null)
            {
                Say("cannot find: " + string.Join(" ", words, 1, words.Length - 2));
                return;
            }
            PropertyInfo value = entry.GetType().GetProperty("Value");
            value.SetValue(entry, Convert.ChangeType(words[words.Length - 1], value.PropertyType, CultureInfo.InvariantCulture));
        }

        // The camera that far in front of the object, a little above, looking at its centre.
        void Look(string[] words)
        {
            bool far = float.TryParse(words[words.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float metres);
            string path = string.Join(" ", words, 1, words.Length - (far ? 2 : 1));
            GameObject go = Needed(path);
            if (go == null) return;
            Vector3 centre = Centre(go);
            Vector3 eye = centre + go.transform.forward * (far ? metres : 1.5f) + Vector3.up * 0.5f;
            Vector3 dir = (centre - eye).normalized;
            Camera.transform.position = eye;
            Camera.transform.rotation = Quaternion.Euler(-Mathf.Rad2Deg * (float)Math.Asin(dir.y),
                Mathf.Rad2Deg * (float)Math.Atan2(dir.x, dir.z), 0f);
        }

        static void Move(GameObject go, Vector3 point)
        {
            go.transform.position = point;
            ShipItem item = go.GetComponent<ShipItem>();
            if (item != null && item.itemRigidbodyC != null) item.itemRigidbodyC.transform.position = point;
        }

        // On a hook at that point, through HooksHangMore when it is loaded.
        void Hang(GameObject go, Vector3 point)
        {
            Type attachable = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("HooksHangMore.AttachableItem")).FirstOrDefault(t => t != null);
            if (attachable == null)
            {
                Say("HooksHangMore is not loaded: nothing to hang on");
                return;
            }
            GameObject hook = new GameObject("hook");
            hook.transform.position = point;
            attachable.GetField("hook").SetValue(go.AddComponent(attachable), hook.transform);
        }

        void Show(GameObject go, ShipItem item)
        {
            string text = go.name + ": position " + go.transform.position.ToString("F3") + ", rotation " + go.transform.rotation;
            if (item != null)
            {
                item.UpdateLookText();
                text += ", sold " + item.sold + ", value " + item.value + ", held " + (item.held != null)
                    + ", lookText '" + item.lookText.Replace("\n", " | ") + "'";
            }
            OVRPlayerController player = go.GetComponent<OVRPlayerController>();
            if (player != null) text += ", EnableLinearMovement " + player.EnableLinearMovement;
            Say(text);
        }
    }
}
