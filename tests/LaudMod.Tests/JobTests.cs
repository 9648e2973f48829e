/*
 * Exercises the mod's jobs end to end. Each test starts a fresh host through Play.Host, sometimes
 * with extra cfg text such as a [Pruebas] section. It then drives the host with text commands
 * given to host.Do, or with helpers like Shop and Playing. The outcome is checked in the host log,
 * in scene objects found by name or path, and in the plug-in's static instrument records. Where a
 * test takes host.Log.Count as a mark before an action, it hands that mark to Logged and Line, so
 * the check starts from that point in the log.
 */
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace LaudMod.Tests
{
    // One test a job of shared/JOBS.md, run through the example's host.
    public class JobTests
    {
        [Fact]
        public void Start_LoadsThroughTheLoaderWritesTheCfgAndEquipsEveryPrefab()
        {
            var host = Play.Host();

            Assert.Contains(Chainloader.Plugins, p => p is LaudPlugin);
            // The cfg written on this start must hold these key bindings and a drone volume of
            // 0.6, which the hurdy-gurdy test later finds as the drone's target volume.
            string cfg = File.ReadAllText(Path.Combine(Play.Folder, "com.selvavel.musicmod.cfg"));
            Assert.Contains("Note1_C = Alpha6", cfg);
            Assert.Contains("OctaveUp = LeftShift", cfg);
            Assert.Contains("DroneVolume = 0.6", cfg);
            Assert.Contains("Play = R", cfg);
            // TeclaLocalizar is given only in the Locate test, through a [Pruebas] section passed
            // to Play.Host, and a plain start must not write it.
            Assert.DoesNotContain("TeclaLocalizar", cfg);
            Assert.False(host.Logged("Falta el sonido"));
            foreach (Instrumento ins in LaudPlugin.Todos)
            {
                // For every instrument, the count of loaded sounds must equal its total, which
                // agrees with no missing-sound line above.
                Assert.True(host.Logged(ins.Clave + ": sonidos cargados " + ins.Sonidos.Length + " de " + ins.Sonidos.Length));
                ShipItem item = ins.Prefab.GetComponent<ShipItem>();
                Assert.Equal(ins.NombreObjeto, item.name);
                Assert.Equal(ins.Precio, item.value);
                Assert.Equal(ins.Masa, item.mass);
                // Only the piano is flagged big, and the prefab's AudioSource loops exactly when
                // the instrument's Sostenido is set.
                Assert.Equal(ins == LaudPlugin.Piano, item.big);
                Assert.Equal(ins.Sostenido, ins.Prefab.GetComponent<AudioSource>().loop);
                Assert.Equal(ins.Indice, ins.Prefab.GetComponent<SaveablePrefab>().prefabIndex);
                // The stub Material starts _Color at grey 0.5, so a red of 0.735 shows that the
                // plug-in set the colour of the first shared material.
                Material material = ins.Prefab.GetComponent<Renderer>().sharedMaterials[0];
                Assert.Equal(0f, material.GetFloat("_Metallic"));
                Assert.Equal(0.735f, material.color.r, 3);
            }
            // Three instruments get their own ShipItem subclass, and the piano also carries
            // PianoTapas, the component the piano test later disables.
            Assert.IsType<LaudItem>(LaudPlugin.Laud.Prefab.GetComponent<ShipItem>());
            Assert.IsType<ZanfonaItem>(LaudPlugin.Zanfona.Prefab.GetComponent<ShipItem>());
            Assert.IsType<PianoItem>(LaudPlugin.Piano.Prefab.GetComponent<ShipItem>());
            Assert.NotNull(LaudPlugin.Piano.Prefab.GetComponent<PianoTapas>());
        }

        [Fact]
        public void Directory_InsertsThroughThePrefixOrAtOnceRefusesATakenSlotAndReportsOneTakenLater()
        {
            var host = Play.Host();
            // Registration puts the lute at slot 20391 and the shamisen at 20398 of the shared
            // directory.
            Assert.Same(LaudPlugin.Laud.Prefab, PrefabsDirectory.instance.directory[20391]);
            Assert.Same(LaudPlugin.Shamisen.Prefab, PrefabsDirectory.instance.directory[20398]);

            // Overwriting the flute's slot after registration is reported later: within 7 seconds
            // a warning names 20392, and the untouched 20391 gets none.
            PrefabsDirectory.instance.directory[20392] = new GameObject("another mod's item");
            host.Wait(7f);
            Assert.True(host.Logged("AVISO: otro mod ha pisado la posicion 20392 (flauta)"));
            Assert.False(host.Logged("AVISO: otro mod ha pisado la posicion 20391"));

            // The directory has started already when this plug-in loads.
            var directory = new GameObject[20400];
            // With 20391 taken in a new 20400-slot array, adding a second LaudPlugin refuses only
            // the lute and marks it unregistered. It still fills the violin's 20397 and ends with
            // 7 shipItems.
            directory[20391] = new GameObject("another mod's item");
            PrefabsDirectory.instance.directory = directory;
            Chainloader.ManagerObject.AddComponent<LaudPlugin>();
            Assert.True(host.Logged("La posicion 20391 ya esta ocupada por otro objeto: no registro laud"));
            Assert.False(LaudPlugin.Laud.Registrado);
            Assert.Same(LaudPlugin.Violin.Prefab, PrefabsDirectory.instance.directory[20397]);
            Assert.Equal(7, PrefabsDirectory.instance.shipItems.Count);
        }

        [Fact]
        public void ShopPost_IsMadeUnderTheIslandRootAtTheConfiguredPlaceWithTheInstrument()
        {
            var host = Play.Host();
            host.Shop(LaudPlugin.Violin);

            // The post is made under the named island root, so its localPosition and localRotation
            // are in that root's space.
            Transform root = host.Find("island 25 (chronos) scenery").transform;
            Transform post = root.Find("violin spawner");
            Play.Near(new Vector3(545.192f, 8.4f, 451.623f), post.localPosition);
            // eulerAngles comes back within 0 to 360, so the tilt reads 4 rather than -356; the
            // check allows 0.01 degrees.
            Play.Near(new Vector3(4f, 45f, 0f), post.localRotation.eulerAngles, 0.01f);
            Assert.Same(LaudPlugin.Violin.Prefab, post.GetComponent<ShopItemSpawner>().itemPrefab);
            // The violin item stands at the post's world position, and no post is made for the
            // lute, which was never put in the shop.
            Play.Near(post.position, host.Find("violin").transform.position);
            Assert.Null(root.Find("laud spawner"));
        }

        [Fact]
        public void ShopUpkeep_KeepsTestPricesSnapsBackSmallDriftsAndFollowsAMovedPost()
        {
            // Test prices from the [Pruebas] section make the lute cost 2, both on the placed item
            // and on its prefab.
            var host = Play.Host("[Pruebas]\nPreciosDePrueba = true\n");
            host.Shop(LaudPlugin.Laud);
            ShipItem lute = host.Get<ShipItem>("lute");
            Assert.Equal(2, lute.value);
            Assert.Equal(2, LaudPlugin.Laud.Prefab.GetComponent<ShipItem>().value);

            Vector3 post = LaudPlugin.Laud.Puesto.transform.position;
            // A 0.1 m drift along x is put back on the post within 1.1 s, together with the item's
            // rigidbody body. A 3.5 m move along z is left alone, so the snap-back limit lies
            // between the two distances.
            host.Do("move lute " + Play.At(post + new Vector3(0.1f, 0f, 0f)), "wait 1.1");
            Play.Near(post, lute.transform.position);
            Play.Near(post, lute.itemRigidbodyC.transform.position);
            Vector3 far = post + new Vector3(0f, 0f, 3.5f);
            host.Do("move lute " + Play.At(far), "wait 1.1");
            Play.Near(far, lute.transform.position);

            // The lute goes back on its post first. Setting TiendaX to 30 then moves both post and
            // lute to the root-local point (30, 2.28, 30) of island 21 M.
            host.Do("move lute " + Play.At(post), "set lute TiendaX 30", "wait 0.1");
            Vector3 moved = host.Find("island 21 M (siren song) scenery").transform.TransformPoint(new Vector3(30f, 2.28f, 30f));
            Play.Near(moved, LaudPlugin.Laud.Puesto.transform.position);
            Play.Near(moved, lute.transform.position);

            // A turned post leaves the body turned apart from the item; the next move still brings the body along.
            host.Do("set lute TiendaGiro 115", "wait 0.1", "set lute TiendaX 29", "wait 0.1");
            // After the post turns 115 and moves to x 29, the rigidbody body must again share the
            // item's position.
            Play.Near(lute.transform.position, lute.itemRigidbodyC.transform.position);
        }

        [Fact]
        public void Ashore_AnUnsoldUnheldInstrumentAndItsBodyStayOffTheBoat()
        {
            var host = Play.Host();
            host.Shop(LaudPlugin.Laud);
            int mark = host.Log.Count;
            // An unsold lute that is not held logs nothing entering the boat; once bought, the
            // same command lets both the item and its ItemRigidbody body enter.
            host.Do("boat lute");
            Assert.False(host.Logged("enters the boat", mark));

            host.Do("buy lute", "boat lute");
            Assert.True(host.Logged("lute enters the boat", mark));
            Assert.True(host.Logged("lute:ItemRigidbody enters the boat", mark));
        }

        [Fact]
        public void Locate_LogsThePointLookedAtFromTheRootAndTheShopInstrumentsNearby()
        {
            var host = Play.Host("[Pruebas]\nTeclaLocalizar = F5\n");
            host.Shop(LaudPlugin.Laud);
            Transform post = LaudPlugin.Laud.Puesto.transform;
            // Moving the island root to (5, 1, -5) makes root-relative and world points differ, so
            // the logged point has to be the one taken from the root.
            host.Do("move island 21 M (siren song) scenery 5 1 -5");
            // The lute is raised 10 m over the post before the look, so its logged Y is the post's
            // plus 10.
            host.Do("move lute " + Play.At(post.position + new Vector3(0f, 10f, 0f)), "look laud spawner", "tap F5");

            // The look passes the post's centre and meets the ground (the root's top) beyond it.
            Vector3 expected = post.localPosition - (post.forward * 1.5f + Vector3.up * 0.5f) * (post.localPosition.y / 0.5f);
            // For each 0.5 the look falls, it goes 1.5 against the post's forward. With a post
            // height of 2.28, the scale is 2.28 / 0.5 = 4.56, which drops the height to 0 while
            // moving 6.84 back along forward.
            Match m = Regex.Match(host.Line("LOCALIZAR: escena"), @"escena 'island 21 M \(siren song\)', raiz 'island 21 M \(siren song\) scenery', .*punto respecto a la raiz \((\S+), (\S+), (\S+)\)");
            Assert.True(m.Success);
            Play.Near(expected, new Vector3(float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value), float.Parse(m.Groups[3].Value)), 0.01f);
            // 3.280 is the root's new height of 1 plus the post's local height of 2.28 seen in the
            // upkeep test, and 13.280 adds the lute's 10 m lift.
            Assert.True(host.Logged("LOCALIZAR: laud en Y 13.280, puesto en Y 3.280"));
        }

        [Fact]
        public void Hooks_RegisterHangableInstrumentsAndHoldAHungOneAtTheConfiguredOffsets()
        {
            var host = Play.Host();
            host.Shop(LaudPlugin.Laud);
            host.Wait(1f);
            // After a second in the shop, the lute and violin are registered as hangable, while
            // the nakers and the square piano never are.
            Assert.True(host.Logged("COLGAR: AddAttachedOffset('lute') -> True"));
            Assert.True(host.Logged("COLGAR: AddAttachedOffset('violin') -> True"));
            Assert.False(host.Logged("AddAttachedOffset('nakers')"));
            Assert.False(host.Logged("AddAttachedOffset('square piano')"));

            // Hung at (1, 2, 3), the lute sits at (0.996, 1.61, 2.85). Setting ColgPosX to 0.5
            // changes only x, to 1.5, which fits x being the hook's 1 plus ColgPosX.
            host.Do("hang lute 1 2 3", "wait 0.1");
            Play.Near(new Vector3(0.996f, 1.61f, 2.85f), host.Find("lute").transform.position);
            host.Do("set lute ColgPosX 0.5", "wait 0.1");
            Play.Near(new Vector3(1.5f, 1.61f, 2.85f), host.Find("lute").transform.position);
        }

        [Fact]
        public void Struck_UseButtonSwitchesPlayModeAfterTheBuyingPressAndKeysPlayNotesAndOctaves()
        {
            var host = Play.Host();
            host.Shop(LaudPlugin.Laud);
            int mark = host.Log.Count;
            // Holding Mouse1 through the purchase must not switch play mode on. Only a fresh tap
            // after the release does, and the lute is then held at a distance of 0.44.
            host.Do("hold lute", "key Mouse1", "buy lute", "wait 0.2");
            Assert.False(host.Logged("modo tocar", mark));
            host.Do("unkey Mouse1", "wait 0.1", "tap Mouse1", "wait 0.3");
            Assert.True(host.Logged("LaudItem: modo tocar activado", mark));
            Assert.Equal(0.44f, host.Get<ShipItem>("lute").holdDistance, 3);

            // Alpha6 plays the first note. With LeftShift, the cfg's OctaveUp key, held down,
            // Alpha7 plays the second note at pitch 2.00, one octave up.
            host.Do("tap Alpha6");
            Assert.True(host.Logged("AUDIO: lute plays nota1_do", mark));
            host.Do("key LeftShift", "tap Alpha7", "unkey LeftShift");
            Assert.Matches(@"AUDIO: lute/voz piano 0 plays nota2_re\S* \(one-shot\) pitch 2\.00", host.Line("nota2_re", mark));

            // On the nakers the same shift and key play a large hit at pitch 1.00, so the octave
            // key leaves their pitch alone.
            host.Do("drop");
            host.Playing(LaudPlugin.Nacaires);
            host.Do("key LeftShift", "tap Alpha6");
            Assert.True(host.Logged("AUDIO: nakers plays nacaires_golpe1_grande_centro (one-shot) pitch 1.00", mark));
        }

        [Fact]
        public void Flute_SustainsCrossfadesWithAGlideAndFadesOutOnReleaseAndPuttingDown()
        {
            var host = Play.Host();
            host.Playing(LaudPlugin.Flauta);
            int mark = host.Log.Count;
            // A held key plays a looping note on voice 0 that keeps sounding, and its volume ramp
            // reaches 1 within 0.3 s.
            host.Do("key Alpha6", "wait 0.3");
            Assert.True(host.Logged("AUDIO: xiao flute/voz 0 plays flauta_nota1_re (loop)", mark));
            Assert.False(host.Logged("stops", mark));
            Assert.Equal(1f, host.Get<RampaVolumen>("xiao flute/voz 0").Actual, 3);

            // A second key 0.017 s later starts voice 1 at a pitch of about 0.9, which reaches 1
            // within 0.3 s; by then voice 0 has stopped.
            host.Do("key Alpha7", "wait 0.017");
            Assert.Contains("(loop) pitch 0.9", host.Line("AUDIO: xiao flute/voz 1 plays flauta_nota2_mi", mark));
            host.Do("wait 0.3");
            Assert.Equal(1f, host.Get<AudioSource>("xiao flute/voz 1").pitch);
            Assert.True(host.Logged("AUDIO: xiao flute/voz 0 stops flauta_nota1_re", mark));

            // Releasing both keys stops voice 1 within a second, and putting the flute down stops
            // a held note the same way.
            host.Do("unkey Alpha7", "unkey Alpha6", "wait 1");
            Assert.True(host.Logged("AUDIO: xiao flute/voz 1 stops flauta_nota2_mi", mark));

            mark = host.Log.Count;
            host.Do("key Alpha9", "wait 0.3", "drop", "wait 1");
            Assert.True(host.Logged("stops flauta_nota4_sol", mark));
        }

        [Fact]
        public void ViolinAndHurdyGurdy_BowMovesAndTurnsOnEachNoteAndTheDroneAndCrankFollowPlayMode()
        {
            var host = Play.Host();
            host.Playing(LaudPlugin.Violin);
            Transform bow = host.Find("violin/arco").transform;
            // Each note moves the bow more than 0.02 from rest, and the next note moves it back
            // the other way. Within a stroke, y and z change by opposite amounts, so their sum
            // stays 0 to four places.
            Vector3 rest = bow.localPosition;
            host.Do("key Alpha6", "wait 0.2", "unkey Alpha6");
            Vector3 first = bow.localPosition;
            host.Do("key Alpha7", "wait 0.2", "unkey Alpha7");
            Vector3 second = bow.localPosition;
            Assert.True((first - rest).magnitude > 0.02f);
            Assert.True(Vector3.Dot(first - rest, second - first) < 0f);
            Assert.Equal(0f, (first - rest).y + (first - rest).z, 4);
            // Leaving play mode and dropping the violin returns the bow to rest.
            host.Do("tap Mouse1", "wait 1", "drop");
            Play.Near(rest, bow.localPosition);

            int mark = host.Log.Count;
            // Play mode on the hurdy-gurdy starts the drone loop at a target of 0.6, the cfg's
            // DroneVolume, and turns the crank; leaving play mode stops the drone.
            host.Playing(LaudPlugin.Zanfona);
            Transform crank = host.Find("hurdy gurdy/manivela").transform;
            Quaternion turned = crank.localRotation;
            host.Do("wait 0.5");
            Assert.True(host.Logged("AUDIO: hurdy gurdy/bordon plays zanfona_bordon (loop)", mark));
            Assert.Equal(0.6f, host.Get<RampaVolumen>("hurdy gurdy/bordon").objetivo, 3);
            Assert.NotEqual(turned * Vector3.up, crank.localRotation * Vector3.up);
            host.Do("tap Mouse1", "wait 1");
            Assert.True(host.Logged("AUDIO: hurdy gurdy/bordon stops zanfona_bordon", mark));
        }

        [Fact]
        public void Piano_PlaysWhereItStandsOpensTheLidLookedAtAndGivesWalkingBack()
        {
            var host = Play.Host();
            host.Shop(LaudPlugin.Piano);
            host.Shop(LaudPlugin.Laud);
            // The lid's opening angle is read from the log and must lie between -150 and -1
            // degrees; the lid check further down compares against it.
            Match angle = Regex.Match(host.Line("la tapa grande se abre"), @"se abre (\S+) grados \(brazo estirado\)");
            float open = float.Parse(angle.Groups[1].Value);
            Assert.InRange(open, -150f, -1f);
            OVRPlayerController player = host.Get<OVRPlayerController>("player");

            int mark = host.Log.Count;
            // R does nothing before the piano is bought. Afterwards it enters play mode, stops
            // walking and offers '(R) stop playing' in the look text.
            host.Do("look square piano", "tap R", "wait 0.1");
            Assert.False(host.Logged("modo tocar", mark));
            host.Do("buy square piano", "tap R", "wait 0.1");
            Assert.True(host.Logged("PIANO: modo tocar activado", mark));
            Assert.False(player.EnableLinearMovement);
            Assert.Contains("(R) stop playing", host.Get<ShipItem>("square piano").lookText);
            host.Do("tap G");
            Assert.True(host.Logged("AUDIO: square piano/voz piano 0 plays piano_nota1_do (one-shot) pitch 1.06", mark));
            // Looking at the piano with the added 5 ends play mode and gives walking back.
            host.Do("look square piano 5", "wait 0.1");
            Assert.True(host.Logged("PIANO: modo tocar desactivado", mark));
            Assert.True(player.EnableLinearMovement);

            Transform cover = host.Find("square piano/tapa_teclas").transform, lid = host.Find("square piano/tapa_grande").transform;
            // T on the key cover turns it to -100 degrees about x. T on the piano opens the lid to
            // the logged angle, with the 0.14 m tips of both arms meeting within 0.01; a second T
            // closes the lid.
            host.Do("look square piano/tapa_teclas", "tap T", "wait 1.5");
            Play.Near(Quaternion.Euler(-100f, 0f, 0f) * Vector3.forward, cover.localRotation * Vector3.forward);
            host.Do("look square piano", "tap T", "wait 1.5");
            Play.Near(Quaternion.Euler(open, 0f, 0f) * Vector3.forward, lid.localRotation * Vector3.forward);
            Vector3 tip = new Vector3(0f, 0.14f, 0f);
            Play.Near(host.Find("square piano/brazo_abajo").transform.TransformPoint(tip),
                host.Find("square piano/tapa_grande/brazo_arriba").transform.TransformPoint(tip), 0.01f);
            host.Do("tap T", "wait 1.5");
            Play.Near(Vector3.forward, lid.localRotation * Vector3.forward);

            // With the lute placed 1 m above the piano, T refuses to open the lid, names the lute
            // in the log and leaves the lid closed.
            host.Do("move lute " + Play.At(host.Find("square piano").transform.TransformPoint(new Vector3(0f, 1f, -0.1f))), "tap T", "wait 1.5");
            Assert.True(host.Logged("PIANO: no abro la tapa, hay algo encima: lute", mark));
            Play.Near(Vector3.forward, lid.localRotation * Vector3.forward);

            // Back in play mode, disabling PianoTapas through Behaviour.enabled, whose setter
            // sends OnDisable for a MonoBehaviour, gives walking back at once.
            host.Do("tap R", "wait 0.1");
            Assert.False(player.EnableLinearMovement);
            host.Get<PianoTapas>("square piano").enabled = false;
            Assert.True(player.EnableLinearMovement);
        }
    }
}
