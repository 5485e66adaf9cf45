// Runs the built stand-in game with commands on standard input and reads what it prints; a test that
// changes the game's data runs a copy of the game folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using Xunit;

/// <summary>
/// Each test starts Game.dll under dotnet, writes every command at once and checks standard output
/// for expected text, as substrings in any order. A test that alters the game copies the whole
/// built folder to a fresh temporary directory and changes files there or rewrites one method's IL
/// with Mono.Cecil. It then runs that copy and deletes it, so the built folder stays the same for
/// every test.
/// </summary>
public class GameTests {
    /// <summary>
    /// With the usual bin, configuration and framework folders under tests, four steps up leave the
    /// tests folder, so the game folder sits beside it.
    /// </summary>
    static readonly string Built = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../game"));

    static string Play(string commands, string folder = null, params string[] arguments) {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder ?? Built, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add("Game.dll");
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using var game = Process.Start(start);
        game.StandardInput.Write(commands);
        game.StandardInput.Close();
        // Input is closed first so the game reaches end of input. Output is then read to the end
        // before waiting, so a full pipe cannot stall the game. Standard error is not redirected,
        // so checks see only standard output.
        string output = game.StandardOutput.ReadToEnd();
        game.WaitForExit();
        return output;
    }

    static string PlayChanged(Action<string> change, string commands) {
        string folder = Directory.CreateTempSubdirectory("game").FullName;
        // The finally deletes the copy even if copying, the change or the run throws; the output
        // is returned before the caller asserts on it.
        try {
            // GetFiles lists files only, so each copy's folder is created first, keeping relative
            // paths such as BepInEx/plugins/Genie/Genie.dll.
            foreach (string file in Directory.GetFiles(Built, "*", SearchOption.AllDirectories)) {
                string copy = Path.Combine(folder, Path.GetRelativePath(Built, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            change(folder);
            return Play(commands, folder);
        } finally { Directory.Delete(folder, true); }
    }

    static void EditMethod(string dll, string type, string method, Action<Collection<Instruction>> change) {
        // The bytes are read into memory first, so the file is not held open when Write replaces
        // it at the same path.
        using var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(dll)));
        // Single throws unless the type has exactly one method of that name.
        change(module.GetType(type).Methods.Single(m => m.Name == method).Body.Instructions);
        module.Write(dll);
    }

    static void Shows(string output, params string[] expected) {
        foreach (string line in expected) Assert.Contains(line, output);
    }

    [Fact]
    public void EveryPartStartsAndSaysItIsReady() {
        string output = Play("wait 1\n");
        Shows(output, "Patched Photon contact discovery to retain loadable optional types.", "Expansion compatibility enabled (10 additional mods).");
        // The patterns demand a count of at least one with no leading zero, and no output line may
        // contain Error.
        Assert.Matches(@"Expansion Korean ready: [1-9]\d* display translations; card and network data unchanged\.", output);
        Assert.Matches(@"Korean ready: [1-9]\d* dictionary entries, [1-9]\d* atlas glyphs, 2 pixel systems\.", output);
        Assert.DoesNotContain("Error", output);
    }

    [Fact]
    public void ExpansionCardTextIsKorean() {
        // A card is title, description and rows split by bars. Markup, doubled spaces and case
        // still reach the dictionary entry, and an unknown description passes through.
        Shows(Play("card <b>Max  HP</b> |10 hp/s|+50% Max HP\ncard <i>laser KATANA</i>|Unknown words|\n"),
            "title: 최대 체력", "description: 10 체력/초", "row: +50% (auto-size 23.4-36) | 최대 체력", "title: 레이저 카타나", "description: Unknown words");
    }

    [Fact]
    public void ExpansionTranslatesLabelsBeforeTheTranslator() {
        // 3s and 30 deg expect number patterns, and unknown text keeps its markup.
        Shows(Play("label Max HP\nlabel Sandbox\nlabel 3s\nlabel 30 deg\nlabel <b>Nothing known</b>\n"),
            "label: 최대 체력", "label: 샌드박스", "label: 3초", "label: 30 도", "label: <b>Nothing known</b>");
    }

    [Theory]
    [InlineData("QUJD", "Invalid Korean dictionary row")]
    [InlineData("bWF4IGhw\tZHVwbGljYXRl", "An item with the same key has already been added")]
    public void BadExpansionDictionaryStopsOnlyThatPart(string row, string error) {
        // Rows are base64 text. A row with no tab, or one whose key repeats, must stop only the
        // expansion dictionary while other parts still start.
        string output = PlayChanged(game => File.AppendAllText(Path.Combine(game, "BepInEx/plugins/GartaTia.ExpansionKorean/ExpansionKorean.b64.tsv"), row + "\n"), "wait 1\n");
        Shows(output, error, "Expansion compatibility enabled", "dictionary entries");
        Assert.DoesNotContain("Expansion Korean ready", output);
    }

    [Fact]
    public void RootGroupingRunsOnlyOnItsLayout() {
        // The first expected string spans a newline, so the grouping message must come directly
        // before menu opened.
        string output = Play("menu\nmenu flat\n");
        Shows(output, "Grouped the Root cards under their category toggle.\nmenu opened\n",
            "Keeping ordinary card categories: Root grouping template does not match this Unbound version.\nmenu opened");
        Assert.DoesNotContain("menu error", output);
    }

    [Fact]
    public void FollowerOfAGonePlayerDestroysItself() {
        Shows(Play("follow\n"), "RWF.UI.FollowPlayer of the destroyed player: destroyed", "RWF.UI.FollowPlayer of the live player: following",
            "WWC.UI.FollowPlayer of the destroyed player: destroyed", "WWC.UI.FollowPlayer of the live player: following");
    }

    [Fact]
    public void MissingPlayerHasTimeScaleOne() {
        Shows(Play("timescale\n"), "timescale player=0.5 missing=1");
    }

    [Fact]
    public void OnlyABarWithCarrdOrangeIsRecoloured() {
        // Each command gives a bar index and an RGB colour: bar 0 shows the red it was given but
        // returns orange, while bar 1 returns its blue unchanged.
        Shows(Play("cardbar 0 1 0 0\ncardbar 1 0 0 1\n"), "cardbar 0: returned RGBA(1.000, 0.500, 0.000, 1.000), bar RGBA(1.000, 0.000, 0.000, 1.000)",
            "cardbar 1: returned RGBA(0.000, 0.000, 1.000, 1.000), bar has no CarrdOrange graphic");
    }

    [Fact]
    public void GenieWishReachesCardItem() {
        Shows(Play("wish Katana\n"), "Genie.CardItem.SyncDelayed granted the wish for Katana.", "wish Katana sent");
    }

    [Fact]
    public void GenieTranspilerRefusesAMethodWithoutTheRpc() {
        // Renaming the method's only ldstr operand removes the RPC the transpiler looks for, and
        // expansion compatibility must then stay off.
        string output = PlayChanged(game => EditMethod(Path.Combine(game, "BepInEx/plugins/Genie/Genie.dll"), "Genie.CardItem", "DoGenieWish",
            code => code.Single(i => i.OpCode == OpCodes.Ldstr).Operand = "SyncLater"), "wait 1\n");
        Shows(output, "Expected exactly one Genie delayed-wish RPC target; found 0");
        Assert.DoesNotContain("Expansion compatibility enabled", output);
    }

    [Fact]
    public void KoreanPopupsUseTheOverlayAndShowTheMaskOnlyWhileParticlesPlay() {
        // particles off comes last, so masks are expected shown before it and hidden after;
        // untranslated Nope keeps the default font.
        string output = Play("popup Yes Yes\npopup No No\npopup GameOverText GAME OVER\npopup No Nope\nparticles off\n");
        string overlay = "font=SourceHanSansKR-Regular SDF material=RatpackExpansion_Retry_";
        Shows(output, $"popup Yes: \"예\" {overlay}Yes shader=TextMeshPro/Distance Field Overlay color=RGBA(0.200, 0.900, 1.000, 1.000) auto-size 14-40 mask graphic=shown",
            $"popup No: \"아니요\" {overlay}No shader=TextMeshPro/Distance Field Overlay color=RGBA(1.000, 0.450, 0.200, 1.000) auto-size 14-40 mask graphic=shown",
            $"popup GameOverText: \"게임 오버\" {overlay}GameOverText", "popup No: \"Nope\" font=LiberationSans SDF",
            "popup Yes: mask graphic=hidden", "popup No: mask graphic=hidden", "popup GameOverText: mask graphic=hidden");
    }

    [Fact]
    public void ContactDiscoveryKeepsTheLoadableTypesOfABrokenMod() {
        Shows(Play("contacts\n"), "Contact discovery retained 1 loadable types from BrokenMod", "contacts: BrokenMod.GrappleContact");
    }

    [Fact]
    public void PreloaderRefusesAnUnexpectedGameOrPluginFolder() {
        // Turning the one callvirt into call changes the discovery method's shape, and a second
        // RatpackExpansion.dll breaks the one-copy check. Either way the preloader refuses its
        // patch and discovery fails with the type-load error.
        Shows(PlayChanged(game => EditMethod(Path.Combine(game, "Managed/Assembly-CSharp.dll"), "Photon.Pun.Simple.ContactTrigger", "FindDerivedTypesFromAssembly",
            code => code.Single(i => i.OpCode == OpCodes.Callvirt).OpCode = OpCodes.Call), "contacts\n"),
            "Unexpected Photon type discovery; refusing an unverified patch.", "contacts error: Unable to load one or more of the requested types.");
        Shows(PlayChanged(game => {
            Directory.CreateDirectory(Path.Combine(game, "BepInEx/plugins/Copy"));
            File.Copy(Path.Combine(game, "BepInEx/plugins/RatpackExpansion/RatpackExpansion.dll"), Path.Combine(game, "BepInEx/plugins/Copy/RatpackExpansion.dll"));
        }, "contacts\n"), "Expected one RatpackExpansion.dll", "contacts error: Unable to load one or more of the requested types.");
    }

    [Fact]
    public void RatpackKoreanRefusesToStartWithoutItsData() {
        string Start(Action<string> change) => PlayChanged(change, "wait 1\n");
        // Each start breaks one input: the generated dictionary removed, the atlas image replaced,
        // or two malformed rows appended, which are expected to be skipped.
        Shows(Start(game => File.Delete(Path.Combine(game, "BepInEx/config/RatpackKorean/generated/pixel-dictionary.tsv"))), "Ratpack Korean automatic setup did not run.");
        // The nine bytes of not a PNG are under the 24 that LoadImage needs, so it returns false.
        Shows(Start(game => File.WriteAllText(Path.Combine(game, "BepInEx/plugins/RatpackKorean/hangul-atlas.png"), "not a PNG")), "Korean pixel atlas did not load.");
        Shows(Start(game => File.AppendAllText(Path.Combine(game, "BepInEx/config/RatpackKorean/generated/pixel-dictionary.tsv"), "NO TAB\n\tLEADING TAB\n")),
            "Korean ready: 4 dictionary entries");
    }

    [Fact]
    public void MaskedKoreanLabelsSwitchFontAndClearStaleSubMeshes() {
        string output = Play("popup Banner GAME OVER\npopup GameOverText GAME OVER\n");
        // Banner must not get a Retry overlay material. It expects the masked material on the
        // Korean font, fixed size 40 and no sub-mesh still drawing, while GameOverText still
        // auto-sizes.
        Shows(output, "popup Banner: \"게임 오버\" font=SourceHanSansKR-Regular SDF material=RatpackKorean_Masked_LiberationSans SDF Material " +
            "shader=TextMeshPro/Distance Field color=RGBA(1.000, 1.000, 1.000, 1.000) size 40 mask graphic=shown sub-meshes drawing=0", "auto-size 14-40");
        Assert.DoesNotContain("RatpackExpansion_Retry_Banner", output);
    }

    [Fact]
    public void KoreanCardRowsAutoSize() {
        // A row auto-sizes both parts only when its stat is translated; +5 Foo keeps the fixed
        // size 36 for both.
        Shows(Play("card A|B|+5 Max HP;+5 Foo\n"), "row: +5 (auto-size 23.4-36) | 최대 체력 (auto-size 23.4-36)", "row: +5 (size 36) | Foo (size 36)");
    }

    [Fact]
    public void PixelTextShowsKoreanFromTheAtlasOnTheOverlay() {
        // Queue 4000 equals RenderQueue.Overlay in the rendering stub.
        Shows(Play("pixel CodyGunCards WAVE 12 CLEARED\npixel LetItRide BET Katana\nhudbar\n"),
            "pixel CodyGunCards: \"웨이브 12 완료\" glyph sprites=14 material=RatpackKorean_HUD_Overlay (queue 4000)",
            "pixel LetItRide: \"건 카드: 카타나\" glyph sprites=14 material=RatpackKorean_HUD_Overlay (queue 4000)",
            "hudbar material=RatpackKorean_HUD_Overlay (queue 4000)");
    }

    [Fact]
    public void PixelTextStaysEnglishWhenAGlyphIsMissing() {
        Shows(PlayChanged(game => {
            string atlas = Path.Combine(game, "BepInEx/plugins/RatpackKorean/hangul-atlas.tsv");
            // Dropping the atlas row keyed by the code point of 웨 leaves one glyph missing, so the
            // whole line must stay English.
            File.WriteAllLines(atlas, File.ReadAllLines(atlas).Where(row => !row.StartsWith((int)'웨' + "\t")));
        }, "pixel CodyGunCards WAVE 12 CLEARED\n"), "pixel CodyGunCards: \"WAVE 12 CLEARED\" glyph sprites=26");
    }

    [Fact]
    public void TranslateTriesDictionaryThenTranslatorThenPatterns() {
        // The trailing space after sandbox must be trimmed before lookup.
        Shows(Play("pixel CodyGunCards sandbox \npixel CodyGunCards Waves\npixel LetItRide BY THE FOREMAN\n"),
            "pixel CodyGunCards: \"연습 모드\"", "pixel CodyGunCards: \"웨이브\"", "pixel LetItRide: \"반장에게 패배\"");
    }

    [Fact]
    public void SelfTestReportsOnlyTheOcclusionCheckFailing() {
        string report = Path.Combine(Directory.CreateTempSubdirectory("report").FullName, "report.txt");
        Play("wait 21\n", null, "--ratpack-korean-verify", report);
        string[] lines = File.ReadAllLines(report);
        Assert.Equal("Failures=1", lines.Last());
        Assert.StartsWith("FAIL HUD depth occlusion", Assert.Single(lines, line => line.StartsWith("FAIL")));
        Assert.Equal(16, lines.Count(line => line.StartsWith("PASS")));
        Directory.Delete(Path.GetDirectoryName(report), true);
    }
}
