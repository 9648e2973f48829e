/*
 * Starts the example's GameHost in a new temporary settings folder for each test, optionally
 * writing the interno and publico config files first, and gives tests extension methods that
 * script player actions through host.Run and read what the host logged. Folder is static state
 * that every Host call overwrites, so a test should read it only after its own Host call; the
 * assembly attribute turns off parallel test runs, which keeps one test from replacing it mid-run.
 */
using System;
using System.IO;
using System.Linq;
using LaudMod.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LaudMod.Tests
{
    // The example's host, started in a fresh settings folder, and the player's actions on it.
    static class Play
    {
        public static string Folder;

        public static GameHost Host(string interno = null, string publico = null)
        {
            // The "N" format gives 32 hex digits with no dashes, so every call gets its own empty
            // folder.
            Folder = Path.Combine(Path.GetTempPath(), "laudmod-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // Both files are written before GameHost is constructed, so the host finds them when
            // it starts.
            if (interno != null) File.WriteAllText(Path.Combine(Folder, "musicmod_interno_no_usado.cfg"), interno);
            if (publico != null) File.WriteAllText(Path.Combine(Folder, "com.selvavel.musicmod.cfg"), publico);
            return new GameHost(null, Folder);
        }

        public static void Do(this GameHost host, params string[] lines)
        {
            foreach (string line in lines) host.Run(line);
        }

        public static void Shop(this GameHost host, Instrumento ins)
        {
            // Builds a command such as "scene <TiendaEscena> | <TiendaRaiz>" from the instrument's
            // configured shop values.
            host.Run("scene " + ins.TiendaEscena.Value + " | " + ins.TiendaRaiz.Value);
            host.Wait(0.5f);
        }

        // Bought, in hand and in play mode.
        public static void Playing(this GameHost host, Instrumento ins)
        {
            host.Shop(ins);
            host.Do("hold " + ins.NombreObjeto, "buy " + ins.NombreObjeto, "wait 0.1", "tap Mouse1", "wait 0.3");
        }

        /// <summary>
        /// from is a log index: pass Log.Count taken before an action so that only lines logged
        /// after it are searched.
        /// </summary>
        public static bool Logged(this GameHost host, string text, int from = 0) => host.Log.Skip(from).Any(l => l.Contains(text));

        public static string Line(this GameHost host, string text, int from = 0) => host.Log.Skip(from).FirstOrDefault(l => l.Contains(text));

        /// <summary>
        /// Vector3 (1, 2.5, 0) formats as "(1.000, 2.500, 0.000)" and comes out as "1.000 2.500
        /// 0.000".
        /// </summary>
        public static string At(Vector3 v) => v.ToString("F3").Trim('(', ')').Replace(",", "");

        public static T Get<T>(this GameHost host, string path) => host.Find(path).GetComponent<T>();

        /// <summary>
        /// The distance must be strictly below tolerance.
        /// </summary>
        public static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.002f) =>
            Assert.True(Vector3.Distance(expected, actual) < tolerance, "expected " + expected.ToString("F3") + ", got " + actual.ToString("F3"));
    }
}
