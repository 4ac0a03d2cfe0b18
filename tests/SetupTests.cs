/*
 * Reads the newest built MicNotesSetup.exe as a PE image, pulls out every manifest resource by
 * name, and checks that the layout, logo and engine resources are present and shaped the way Setup
 * expects. The first test confirms the engine carries .NET metadata and that every SVG path in the
 * root's namespace has fill and d. The second scans src/Program.cs with regexes for the element
 * names the code asks for, and checks each against the named elements and types in setup.xaml.
 * Both rely on FindRoot locating the folder above src/MicNotesSetup.csproj.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace MicNotesSetup.Tests {
    /// <summary>
    /// WPF does not run here, so these read the built setup exe (from `dotnet build src`) the way
    /// Setup does: by manifest resource name.
    /// </summary>
    public class SetupTests {
        private static readonly string Root = FindRoot();

        private static string FindRoot() {
            string dir = AppContext.BaseDirectory;
            // Walks up from the test output folder; if no ancestor holds the project, the path
            // runs out and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "src", "MicNotesSetup.csproj")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// Every manifest resource of the newest built setup exe, by name.
        /// </summary>
        private static Dictionary<string, byte[]> Resources() {
            // Picks the most recently written exe across all build configurations under src/bin;
            // First throws when nothing has been built.
            string exe = Directory.GetFiles(Path.Combine(Root, "src", "bin"), "MicNotesSetup.exe", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            using (PEReader pe = new PEReader(File.OpenRead(exe))) {
                MetadataReader metadata = pe.GetMetadataReader();
                Dictionary<string, byte[]> result = new Dictionary<string, byte[]>();
                foreach (ManifestResourceHandle handle in metadata.ManifestResources) {
                    ManifestResource resource = metadata.GetManifestResource(handle);
                    // A resource's Offset is relative to the CLR header's resources directory, and
                    // the data there begins with a four-byte length that is read next, followed by
                    // that many bytes.
                    BlobReader blob = pe.GetSectionData(pe.PEHeaders.CorHeader.ResourcesDirectory.RelativeVirtualAddress + (int)resource.Offset).GetReader();
                    result[metadata.GetString(resource.Name)] = blob.ReadBytes(blob.ReadInt32());
                }
                return result;
            }
        }

        private static XDocument Document(byte[] data) {
            using (MemoryStream stream = new MemoryStream(data))
                return XDocument.Load(stream);
        }

        [Fact]
        public void ExeEmbedsTheLayoutLogoAndEngineUnderTheNamesSetupOpens() {
            Dictionary<string, byte[]> resources = Resources();
            // A subset check, so extra resources do not fail the test.
            Assert.Subset(new HashSet<string>(resources.Keys), new HashSet<string> { "setup.xaml", "logo.svg", "engine.exe" });
            // The engine is a runnable .NET program, and LoadLogo finds paths with fill and d in
            // the root's namespace.
            using (PEReader engine = new PEReader(new MemoryStream(resources["engine.exe"])))
                Assert.True(engine.HasMetadata);
            XElement svg = Document(resources["logo.svg"]).Root;
            XElement[] paths = svg.Descendants(svg.Name.Namespace + "path").ToArray();
            Assert.NotEmpty(paths);
            Assert.All(paths, path => Assert.True(path.Attribute("fill") != null && path.Attribute("d") != null));
        }

        [Fact]
        public void LayoutHoldsEveryNameProgramAsksForWithItsType() {
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            XDocument layout = Document(Resources()["setup.xaml"]);
            Dictionary<string, string> types = layout.Descendants()
                .Where(e => e.Attribute(x + "Name") != null)
                .ToDictionary(e => (string)e.Attribute(x + "Name"), e => e.Name.LocalName);
            string code = File.ReadAllText(Path.Combine(Root, "src", "Program.cs"));
            List<Tuple<string, string>> wanted = new List<Tuple<string, string>>();
            // Matches Button("Name"), Text("Name") and Find<T>("Name"); group 2 holds T only in
            // the generic form.
            foreach (Match call in Regex.Matches(code, @"\b(Button|Text|Find<(\w+)>)\(""(\w+)""\)")) {
                string cast = call.Groups[2].Success ? call.Groups[2].Value : call.Groups[1].Value;
                // Text maps to TextBlock and any "Wpf" in a type name is dropped, so a type WpfFoo
                // expects an element named Foo.
                wanted.Add(Tuple.Create(call.Groups[3].Value, cast == "Text" ? "TextBlock" : cast.Replace("Wpf", "")));
            }
            // Every quoted name in the Screens initializer must be a Canvas; [^}]* stops at the
            // first closing brace.
            string screens = Regex.Match(code, @"Screens = \{([^}]*)\}").Groups[1].Value;
            foreach (Match name in Regex.Matches(screens, @"""(\w+)"""))
                wanted.Add(Tuple.Create(name.Groups[1].Value, "Canvas"));
            foreach (Tuple<string, string> item in wanted) {
                Assert.True(types.ContainsKey(item.Item1), item.Item1 + " is missing");
                // A UIElement cast only needs the name to exist, whatever the element type.
                if (item.Item2 != "UIElement")
                    Assert.True(types[item.Item1] == item.Item2, item.Item1 + " is a " + types[item.Item1] + ", not a " + item.Item2);
            }
            XElement selector = layout.Descendants().Single(e => (string)e.Attribute(x + "Name") == "PreviewSelector");
            // PreviewSelector must have exactly ten direct child elements.
            Assert.Equal(10, selector.Elements().Count());
        }
    }
}
