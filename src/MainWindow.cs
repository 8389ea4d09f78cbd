/*
 * Turns a folder of pictures into .bg background files for a DTools image library. MainWindow
 * scans a source folder into two lists, stand-alone pictures and picture series that begin with a
 * "_00" file. On generation it builds one KincoBG per picture or series, adds one state per image,
 * then saves it, which copies the images into the library's shared image folder and writes the XML
 * into a named subfolder. The DTools root is a static field on KincoBG that every instance reads;
 * CheckDToolsRoot records in dtoolsValid whether that root contains bg_vg_lib, and generation runs
 * only while it does.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;

namespace jalleZo
{
    /// <summary>
    /// Holds one .bg XML document in memory; call AddState once per image, then SaveToLibrary,
    /// since saving copies only the images added so far.
    /// </summary>
    class KincoBG
    {
        XmlDocument bgFile = new XmlDocument();
        XmlElement vgRoot;
        /// <summary>
        /// State elements in the order they were added; its Count supplies the next state id.
        /// </summary>
        List<XmlElement> states = new List<XmlElement>();
        /// <summary>
        /// Full source paths of the added images, kept so SaveToLibrary can copy them into the
        /// shared image folder.
        /// </summary>
        List<string> stateImageSources = new List<string>();
        string imagefolder = "\\bg_vg_lib\\Meine Bibliothek\\image\\";

        string bgfolder = "\\bg_vg_lib\\Meine Bibliothek\\";
        /// <summary>
        /// Draw sources use this relative path because each library folder sits directly under
        /// bgfolder, so "..\image\" from there reaches the same folder as imagefolder.
        /// </summary>
        string imagefolderrelative = "..\\image\\";
        string bgName;
        /// <summary>
        /// Static, so every KincoBG reads and writes under whatever root MainWindow last assigned.
        /// </summary>
        public static string dtoolsRootFolder;
        public static string dtoolsImageLibRootFolder = "\\bg_vg_lib\\";

        /// <summary>
        /// bgRawName has no extension; for example "lamp" gives the file name "lamp.bg", which is
        /// also used for the name and description attributes.
        /// </summary>
        public KincoBG(string bgRawName)
        {
            bgName = bgRawName + ".bg";

            vgRoot = bgFile.CreateElement("vg");
            vgRoot.SetAttribute("name", bgName);
            vgRoot.SetAttribute("type", "bmp");
            vgRoot.SetAttribute("width", "100");
            vgRoot.SetAttribute("height", "100");
            vgRoot.SetAttribute("discription", bgName);
            vgRoot.SetAttribute("color", "0xffffff");
            vgRoot.SetAttribute("transparent", "yes");

            bgFile.AppendChild(vgRoot);
            // The declaration is inserted before the root element so it comes first in the output.
            var declaration = bgFile.CreateXmlDeclaration("1.0", null, null);
            declaration.Encoding = "UTF-8";
            bgFile.InsertBefore(declaration, vgRoot);
        }

        public void AddState(string sourcePicture)
        {
            // Build Filename
            var targetFilename = Path.GetFileName(sourcePicture);
            stateImageSources.Add(sourcePicture);

            var state = bgFile.CreateElement("state");
            // The id is taken before the state is added to the list, so the first state gets 0,
            // the second 1, and so on.
            state.SetAttribute("id", states.Count.ToString());

            var draw = bgFile.CreateElement("draw");
            draw.SetAttribute("name", "");
            draw.SetAttribute("type", "image");
            draw.SetAttribute("pos_sx", "0");
            draw.SetAttribute("pos_sy", "0");
            draw.SetAttribute("pos_ex", "100");
            draw.SetAttribute("pos_ey", "100");
            draw.SetAttribute("penwidth", "1");
            draw.SetAttribute("penstyle", "6");
            draw.SetAttribute("pencolor", "0xffff33");
            draw.SetAttribute("fillcolor", "0xf7eee8");
            draw.SetAttribute("fill", "color");
            draw.SetAttribute("lock_status", "0");
            draw.SetAttribute("isgroupmember", "no");
            // Only the file name is kept, pointing into the shared image folder where
            // SaveToLibrary copies the picture.
            draw.SetAttribute("src", imagefolderrelative + targetFilename);

            // PrependChild puts each new state first, so the document lists states in reverse;
            // after three calls the ids read 2, 1, 0.
            vgRoot.PrependChild(state);
            state.AppendChild(draw);
            states.Add(state);
        }

        /// <summary>
        /// libName is the subfolder under Meine Bibliothek that receives the .bg file.
        /// </summary>
        public void SaveToLibrary(string libName)
        {
            if (!Directory.Exists(dtoolsRootFolder + imagefolder))
            {
                Directory.CreateDirectory(dtoolsRootFolder + imagefolder);
            }

            foreach(var sourceImageFilename in stateImageSources)
            {
                var targetImageFilename = Path.GetFileName(sourceImageFilename);
                // Overwrite is on, so images with the same file name from different sources end up
                // as a single file, the one copied last.
                File.Copy(sourceImageFilename, dtoolsRootFolder + imagefolder + targetImageFilename, true);
            }

            var path = dtoolsRootFolder + bgfolder+ libName + "\\";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            File.WriteAllText(path + bgName, bgFile.InnerXml);

        }
    }
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set only by CheckDToolsRoot; MakeImages refuses to generate while it is false.
        /// </summary>
        public bool dtoolsValid = false;
        private static bool isImage(string fileName)
        {
            // Lowercasing first makes ".PNG" count as well as ".png".
            var lowerName = fileName.ToLower();
            return lowerName.EndsWith(".png") ||
                    lowerName.EndsWith(".jpg") ||
                    lowerName.EndsWith(".bmp") ||
                    lowerName.EndsWith(".gif");
        }

        /// <summary>
        /// A "_" followed by two digits at the end of the name marks a picture as part of a series,
        /// so it is left out of the single list. For example, "lamp_00" and "lamp_05" are both
        /// excluded.
        /// </summary>
        private static bool isSingleImage(string fileName)
        {
            var name = Path.GetFileNameWithoutExtension(fileName);
            // "lamp_123" does not match, because the "23" at the end is preceded by "1", not "_";
            // "lamp_5" does not match either, so both stay single pictures.
            Regex numberChecker = new Regex(@"(_[0-9][0-9])$");
            return !numberChecker.IsMatch(name);
        }

        /// <summary>
        /// Only the "_00" file of a series, with "_00" at the end of the name, starts an entry. The
        /// other numbers are found later by probing the disk.
        /// </summary>
        private static bool isMultiImageBase(string fileName)
        {
            var name = Path.GetFileNameWithoutExtension(fileName);
            Regex numberChecker = new Regex(@"(_00)$");
            return numberChecker.IsMatch(name);
        }
        /// <summary>
        /// Stand-alone picture paths, rebuilt by GeneratePictureStrings on each scan.
        /// </summary>
        public List<string> singleImageNames = new List<string>();
        /// <summary>
        /// One entry per series found in the last scan, each built from its "_00" file.
        /// </summary>
        private List<MultiPictureSource> multiImages = new List<MultiPictureSource>();

        public MainWindow()
        {
            InitializeComponent();
            // GetValue returns null when the key is missing and the "" default when only the value
            // is missing.
            if(Registry.GetValue(@"HKEY_CURRENT_USER\dorlefen", "DToolsFolder", "")!= null)
            {
                DtoolsFolder.Text = Registry.GetValue(@"HKEY_CURRENT_USER\dorlefen", "DToolsFolder", "").ToString();
            }
            KincoBG.dtoolsRootFolder = DtoolsFolder.Text;
            CheckDToolsRoot();
            if (!dtoolsValid)
            {
                // Scan for most current DTools
                KincoBG.dtoolsRootFolder = ScanForDTools();
                // When the scan finds nothing the root becomes "", and the check below fails
                // again, so the invalid message stays.
                DtoolsFolder.Text = KincoBG.dtoolsRootFolder;
                CheckDToolsRoot();
            }
        }

        private void SelectSourceFolder(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "Bitte wählen Sie das Bild-Quellverzeichnis aus (beliebige Datei).";
            dlg.ShowDialog();
            // The dialog selects a file, so the source folder is taken as that file's directory.
            var folder = Path.GetDirectoryName(dlg.FileName);
            SourceFolder.Text = folder;
            GeneratePictureStrings(folder);
        }
        private void SelectDtoolsFolder(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dlg = new OpenFolderDialog();
            dlg.Title = "Bitte wählen Sie das DTools-Verzeichnis aus";
            dlg.DefaultDirectory = "C:\\Kinco\\";
            if (dlg.ShowDialog() != true)
            {
                return;
            }
            var folder = dlg.FolderName;
            DtoolsFolder.Text = folder;
            KincoBG.dtoolsRootFolder = folder;
            if(folder != null)
            {
                // Only a folder chosen here is stored in the registry; edits typed into
                // DtoolsFolder are not saved.
                Registry.SetValue(@"HKEY_CURRENT_USER\dorlefen", "DToolsFolder", folder);
            }
            CheckDToolsRoot();
        }

        private void MakeImages(object sender, RoutedEventArgs e)
        {
            if (dtoolsValid)
            {
                // Rescanning first makes generation use the files currently on disk, not a list
                // from an earlier scan.
                GeneratePictureStrings(SourceFolder.Text);

                // A series counts as one picture, so the success message reports .bg files
                // created, not images copied.
                var numberOfPictures = singleImageNames.Count + multiImages.Count;
                if (numberOfPictures > 0 && DtoolsImageFolderName.Text != "")
                {
                    foreach (var name in singleImageNames)
                    {
                        var bg = new KincoBG(Path.GetFileNameWithoutExtension(name));
                        bg.AddState(name);
                        bg.SaveToLibrary(DtoolsImageFolderName.Text);
                    }

                    foreach (var multiImage in multiImages)
                    {
                        var bg = new KincoBG(multiImage.pictureBaseName);
                        bool done = false;

                        // Probes numbers 00 to 99 in order and stops at the first missing one;
                        // lamp_00, lamp_01 and lamp_03 give two states, and lamp_03 is ignored.
                        for (int i = 0; i <= 9; i++)
                        {
                            for (int j = 0; j <= 9; j++)
                            {
                                // Every file in the series must use the extension of its "_00"
                                // file to be found.
                                string filename = multiImage.pictureFolder + "\\" + multiImage.pictureBaseName + "_" + i.ToString() + j.ToString() + multiImage.pictureExtension;
                                if(File.Exists(filename))
                                {
                                    bg.AddState(filename);
                                }
                                else
                                {
                                    // multi images mal wieder missing, stop processing
                                    done = true;
                                    break;
                                }
                            }
                            if (done) break;

                        }

                        bg.SaveToLibrary(DtoolsImageFolderName.Text);
                    }

                    MessageBox.Show("Es wurden " + numberOfPictures.ToString() + " Bilder erfolgreich in Ordner " + DtoolsImageFolderName.Text + " angelegt.", "Bilder erfolgreich generiert", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (numberOfPictures == 0)
                {
                    MessageBox.Show("Das Bildverzeichnis enthält keine gültigen Bilddateien", "Keine Bilder generiert", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show("Bitte geben Sie einen gültigen Namen für den gewünschten Zielbildordner an", "Keine Bilder generiert", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Highlights the name box; DtoolsImageFolderName_KeyDown clears the highlight
                    // on the next key press.
                    DtoolsImageFolderName.Background = Brushes.LightSalmon;
                }
            }
            else
            {
                MessageBox.Show("DTools-Verzeichnis ungültig, bitte wählen Sie ein gültiges DTools-Verzeichnis.", "Kann Bilder nicht generieren", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// The root counts as valid exactly when it contains a bg_vg_lib folder.
        /// </summary>
        private void CheckDToolsRoot()
        {
            if(Directory.Exists(KincoBG.dtoolsRootFolder+KincoBG.dtoolsImageLibRootFolder))
            {
                dtoolsValid = true;
                dToolsValidMessage.Foreground = Brushes.Green;
                dToolsValidMessage.Content = "DTools-Verzeichnis gültig";
            }
            else
            {
                dtoolsValid = false;
                dToolsValidMessage.Foreground = Brushes.Red;
                dToolsValidMessage.Content = "DTools-Verzeichnis ungültig";
            }
        }

        private void DtoolsImageFolderName_KeyDown(object sender, KeyboardEventArgs e)
        {
            DtoolsImageFolderName.Background = Brushes.Transparent;
        }
        private string ScanForDTools()
        {
            // Counting down from 9.9 finds the highest V3.i.j first; with V3.4.2 and V3.5.0 both
            // present it returns V3.5.0.
            for(int i = 9; i >= 0; i--)
            {
                for(int j = 9; j>= 0; j--)
                {
                    if(Directory.Exists(@"C:\Kinco\Kinco DTools V3." + i.ToString() + "." + j.ToString() + "\\" + KincoBG.dtoolsImageLibRootFolder))
                    {
                        return @"C:\Kinco\Kinco DTools V3."+i.ToString()+"."+j.ToString();
                    }
                }
            }
            return "";
        }
        private void DtoolsFolder_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each edit updates the shared root and rechecks it at once.
            KincoBG.dtoolsRootFolder = ((TextBox)sender).Text;
            CheckDToolsRoot();
        }

        private void GeneratePictureStrings(string folder)
        {
            // Cleared first so stale entries never survive, even when the folder turns out to be
            // invalid.
            singleImageNames.Clear();
            multiImages.Clear();

            if (folder != null)
            {
                if (folder != "" && Directory.Exists(folder))
                {
                    singleImageNames.AddRange(Directory.GetFiles(folder));

                    // FindAll returns a new list, which replaces the field.
                    singleImageNames = singleImageNames.FindAll(isImage);

                    singleImageNames = singleImageNames.FindAll(isSingleImage);

                    List<string> allFiles = new List<string>(Directory.GetFiles(folder));

                    // A "_00" file also ends in "_" and two digits, so isSingleImage already
                    // dropped it from the single list; each picture therefore lands in at most one
                    // list.
                    var seriesStarts = allFiles.FindAll(isImage).FindAll(isMultiImageBase);
                    foreach (var seriesStart in seriesStarts)
                    {
                        MultiPictureSource source = new MultiPictureSource();
                        source.pictureExtension = Path.GetExtension(seriesStart);
                        source.pictureFolder = Path.GetDirectoryName(seriesStart);

                        var firstPictureName = Path.GetFileNameWithoutExtension(seriesStart);
                        // Drops the trailing "_00"; "lamp_00.png" gives base "lamp", extension
                        // ".png".
                        source.pictureBaseName = firstPictureName.Substring(0, firstPictureName.Length - 3);

                        multiImages.Add(source);

                    }
                }
            }
            // The label is updated on every path and shows 0 when the folder is null, empty or
            // missing.
            validPictures.Content = (singleImageNames.Count + multiImages.Count).ToString() + " Bilder oder Mehrfachbilder gefunden.";

        }

        private void SourceFolder_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Rescans on every change to the source folder text.
            GeneratePictureStrings(((TextBox)sender).Text);
        }
    }

    /// <summary>
    /// Describes one picture series; the full file names are rebuilt as folder, base name, "_", two
    /// digits and extension.
    /// </summary>
    class MultiPictureSource
    {
        public string pictureFolder;
        public string pictureBaseName;
        public string pictureExtension;
    }

}
