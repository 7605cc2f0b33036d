/*
 * Checks the resources embedded in the PeldaRo assembly against what the app's source code and
 * data readers expect. Code holds the text of every .cs file in the PeldaRo src folder, which is
 * found relative to the test output folder through SetupTests.Here. Uses runs a regex over that
 * text and requires at least one match, so a pattern that stops matching fails instead of passing
 * with nothing checked. Found looks up each match in the x:Name-to-element-type map that Named
 * builds from an embedded XAML view. The second test deserializes the embedded JSON indexes the
 * same way the app does and confirms that every image they name is embedded.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using PeldaRo;
using Xunit;

public class AssetTests
{
    /// <summary>
    /// GetManifestResourceStream returns null when no resource has exactly this name, which is what
    /// the NotNull checks below detect.
    /// </summary>
    static Stream Asset(string name) { return typeof(PipServiceConfig).Assembly.GetManifestResourceStream(name); }

    static string Text(string name) { using (var reader = new StreamReader(Asset(name))) return reader.ReadToEnd(); }

    /// <summary>
    /// The path climbs five folders from the test binaries to the source tree, so it depends on the
    /// build output layout; if the folder is missing, reading it throws as soon as Code is first
    /// used.
    /// </summary>
    static readonly string Code = string.Concat(Directory.GetFiles(Path.Combine(SetupTests.Here, "../../../../../PeldaRo/src"), "*.cs").Select(File.ReadAllText));

    // Element types by x:Name; FrameworkElement stands for any of them.
    static Dictionary<string, string> Named(string view)
    {
        // x:Name lives in the XAML language namespace and not in the view's default one, so the
        // attribute name must be qualified with it.
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        // ToDictionary throws on two elements with the same x:Name, so a duplicated name also
        // fails the test.
        return XDocument.Load(Asset(view)).Descendants().Where(e => e.Attribute(x + "Name") != null)
            .ToDictionary(e => (string)e.Attribute(x + "Name"), e => e.Name.LocalName);
    }

    static Match[] Uses(string pattern)
    {
        Match[] uses = Regex.Matches(Code, pattern).Cast<Match>().ToArray();
        Assert.NotEmpty(uses);
        return uses;
    }

    static void Found(Dictionary<string, string> named, string pattern)
    {
        foreach (Match m in Uses(pattern))
        {
            // Group 1 may be namespace-qualified, for example System.Windows.Controls.Button;
            // keeping the last segment lets it match the XAML local name Button.
            string name = m.Groups[2].Value, type = m.Groups[1].Value.Split('.').Last(), found;
            Assert.True(named.TryGetValue(name, out found), name);
            Assert.True(type == found || type == "FrameworkElement", name + " is " + found + ", not " + type);
        }
    }

    [Fact]
    public void EveryNamedElementAndLabelTheCodeUsesIsEmbedded()
    {
        // Panel.xaml elements are looked up through calls shaped like Find<Type>("name").
        Found(Named("Panel.xaml"), @"Find<([\w.]+)>\(""(\w+)""\)");
        // WallpaperPicker.xaml elements are looked up by casting FindName results, as in
        // (Type)x.FindName("name").
        Found(Named("WallpaperPicker.xaml"), @"\((\w+)\)\s*\w+\.FindName\(""(\w+)""\)");
        // Lines are split on '\n' only, so a '\r' stays at the end of a row's last cell; the key
        // in the first cell is unaffected.
        string[][] rows = Text("Strings.tsv").Split('\n').Where(l => l.Length > 0).Select(l => l.Split('\t')).ToArray();
        Assert.All(rows, cells => Assert.True(cells.Length >= 4, cells[0]));
        var labels = rows.ToDictionary(cells => cells[0]);
        // Every T("...") label anywhere in the source must be a first-column key of Strings.tsv.
        foreach (Match m in Uses(@"\bT\(""([^""]*)""\)")) Assert.True(labels.ContainsKey(m.Groups[1].Value), m.Groups[1].Value);
    }

    [Fact]
    public void EachEmbeddedDataFileReadsAsTheAppReadsIt()
    {
        var json = new JavaScriptSerializer();
        PipPostcard[] cards = json.Deserialize<PipCardLibrary>(Text("pip/cards/cards.json")).cards;
        Assert.NotEmpty(cards);
        // Each card id needs a matching PNG under pip/cards.
        Assert.All(cards, c => Assert.NotNull(Asset("pip/cards/" + c.id + ".png")));
        PipAtlasIndex atlas = json.Deserialize<PipAtlasIndex>(Text("pip/animations.json"));
        Assert.True(atlas.frameWidth > 0 && atlas.frameHeight > 0 && atlas.anchor != null);
        // Every clip needs a positive frame count and column count, and its strip image must be
        // embedded under pip/.
        Assert.All(atlas.clips.Values, strip => Assert.True(strip.frames > 0 && strip.columns > 0 && Asset("pip/" + strip.image) != null, strip.image));
        Assert.All(json.Deserialize<PipObjectIndex>(Text("pip/props/props.json")).props.Values, art => Assert.NotNull(Asset("pip/props/" + art.image)));
    }
}
