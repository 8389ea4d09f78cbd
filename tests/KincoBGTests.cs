/*
 * Checks that saving a KincoBG with two added state pictures to a library writes an XML entry
 * under the DTools root and copies the pictures byte for byte into a sibling image folder. A
 * second save with the same name must still leave the entry present.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace jalleZo.Tests
{
    public class KincoBGTests
    {
        [Fact]
        public void SaveToLibrary_WritesSeriesEntryAndCopiesPictures()
        {
            // A fresh GUID folder keeps runs from colliding, and the finally block removes it.
            var temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var root = Path.Combine(temp, "DTools");
            Directory.CreateDirectory(root);
            try
            {
                // Points the static root at the temp folder before any paths are built.
                KincoBG.dtoolsRootFolder = root;
                var first = Path.Combine(root, "lamp_00.png");
                var second = Path.Combine(root, "lamp_01.png");
                File.WriteAllBytes(first, new byte[] { 1, 2, 3 });
                File.WriteAllBytes(second, new byte[] { 4, 5, 6, 7 });

                var bg = new KincoBG("lamp");
                bg.AddState(first);
                bg.AddState(second);
                bg.SaveToLibrary("Lib");

                // Paths are joined with backslashes, so these checks expect Windows separators.
                var entry = root + "\\bg_vg_lib\\Meine Bibliothek\\Lib\\lamp.bg";
                var text = File.ReadAllText(entry);
                Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", text);
                var doc = new XmlDocument();
                doc.LoadXml(text);
                Assert.Equal("vg", doc.DocumentElement.Name);
                Assert.Equal("lamp.bg", doc.DocumentElement.GetAttribute("name"));
                var states = doc.DocumentElement.SelectNodes("state").Cast<XmlElement>().ToList();
                Assert.Equal(2, states.Count);
                // Returns the src of the draw element inside the state with the given id.
                string Src(string id) => ((XmlElement)states.Single(s => s.GetAttribute("id") == id).SelectSingleNode("draw")).GetAttribute("src");
                // States are expected in add order, so the first picture gets id 0.
                Assert.Equal("..\\image\\lamp_00.png", Src("0"));
                Assert.Equal("..\\image\\lamp_01.png", Src("1"));

                var images = root + "\\bg_vg_lib\\Meine Bibliothek\\image\\";
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(images + "lamp_00.png"));
                Assert.Equal(new byte[] { 4, 5, 6, 7 }, File.ReadAllBytes(images + "lamp_01.png"));

                // Saving again under the same name must not throw.
                bg.SaveToLibrary("Lib");
                Assert.True(File.Exists(entry));
            }
            finally
            {
                // Recursive delete runs even when an assertion fails.
                Directory.Delete(temp, true);
            }
        }
    }
}
