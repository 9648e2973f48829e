/*
 * Checks settings-derived rules: note display names, migration of old flute poses and rebound note
 * keys. Each test calls Play.Host first, so the LaudPlugin instruments it reads come from a host
 * built on that test's own settings folder.
 */
using System.IO;
using Xunit;

namespace LaudMod.Tests
{
    // The rules that the jobs rest on, where a slip would go unseen by the job tests.
    public class RuleTests
    {
        static string DisplayName(Instrumento ins, int note)
        {
            // The tag is held as object, so DispName is read by reflection from the first tag of
            // that note key's description.
            object tag = ins.Teclas[note].Description.Tags[0];
            return (string)tag.GetType().GetField("DispName").GetValue(tag);
        }

        [Fact]
        public void NoteNames_ShowEnglishAndSolfegeWithSharpsAndHighAndDropLow()
        {
            Play.Host();
            Assert.Equal("Note 1: C (Do)", DisplayName(LaudPlugin.Piano, 0));
            Assert.Equal("Note 2: C# (Do#)", DisplayName(LaudPlugin.Piano, 1));
            Assert.Equal("Note 13: High C (Do alto)", DisplayName(LaudPlugin.Piano, 12));
            Assert.Equal("Note 10: High G# (Sol# alto)", DisplayName(LaudPlugin.Zanfona, 9));
            Assert.Equal("Note 2: LowAb", DisplayName(LaudPlugin.Shamisen, 1));
        }

        [Fact]
        public void OldFlutePoses_MoveToTheNewOnlyWhenTheWholeSetIsTheOldDefault()
        {
            // Every value in both poses matches the old set; the play pose's GiroY, written as 90,
            // is expected to come back as 270, while the hand pose keeps GiroY 0 and GiroZ 10.
            Play.Host("[Flute - Posicion al tocar]\nDistancia = 0.3\nAltura = -0.1\nLateral = 0\nGiroX = 270\nGiroY = 90\nGiroZ = 90\n"
                + "[Flute - Posicion en la mano]\nDistancia = 0.45\nAltura = -0.2\nGiroX = 180\nGiroY = 0\nGiroZ = 10\n");
            Assert.Equal(270f, LaudPlugin.Flauta.TocarGiroY.Value);
            Assert.Equal(0f, LaudPlugin.Flauta.ReposoGiroY.Value);
            Assert.Equal(10f, LaudPlugin.Flauta.ReposoGiroZ.Value);
        }

        [Fact]
        public void ReboundNoteKey_IsReadBackKeptInTheFileAndPlaysInsteadOfTheDefault()
        {
            var host = Play.Host(publico: "[Lute - Keys]\nNote1_C = Z\n");
            // After startup the file must still contain the user's binding.
            Assert.Contains("Note1_C = Z", File.ReadAllText(Path.Combine(Play.Folder, "com.selvavel.musicmod.cfg")));
            host.Playing(LaudPlugin.Laud);
            // Marks the log length so the checks below see only lines logged after play mode
            // began.
            int mark = host.Log.Count;
            host.Do("tap Alpha6");
            // No AUDIO line at all may appear once the default key is tapped.
            Assert.False(host.Logged("AUDIO", mark));
            host.Do("tap Z");
            Assert.True(host.Logged("AUDIO: lute plays nota1_do", mark));
        }
    }
}
