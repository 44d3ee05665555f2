/*
 * Runs the built imgtgr.exe under mono as a child process and checks its printed output, the files
 * it moves and the IPTC keywords that exiftool reads back. Hosts writes reference images with
 * their tag files, starts hosts.exe on a free loopback port and gives its address, which Run
 * passes to every imgtgr run as http_proxy. xUnit creates one Hosts for the whole class and shares
 * it with every test, then disposes it, which kills the process. Each test builds solid grey
 * pictures in its own temporary folder and writes any list file into the program's folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Xunit;

namespace imgtgr.Tests
{
    /// <summary>
    /// the stand-in web hosts, with reference images in solid grey levels: cat white, dog light grey
    /// </summary>
    public class Hosts : IDisposable
    {
        /// <summary>
        /// Four levels up from the folder holding the test assembly, which is the repository root
        /// if tests build to tests/bin/Debug/net48; both executables and the browser assembly are
        /// found from here.
        /// </summary>
        public static string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Hosts).Assembly.Location), "../../../.."));
        public readonly string proxy;
        private readonly Process process;

        public Hosts()
        {
            string refdir = JobTests.NewFolder();
            JobTests.Picture(refdir + "/cat.png", 255);
            File.WriteAllText(refdir + "/cat.txt", "cat furry animal");
            JobTests.Picture(refdir + "/dog.png", 200);
            File.WriteAllText(refdir + "/dog.txt", "dog");
            // Binding port 0 lets the system pick an unused port, which is read and released again
            // so that hosts.exe can bind it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint) free.LocalEndpoint).Port;
            free.Stop();
            process = Process.Start(new ProcessStartInfo("mono", string.Format("{0}/stubs/hosts/bin/Debug/net48/hosts.exe {1} {2}", root, port, refdir))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // hosts.exe prints its first line only after its listener has started, so waiting for
            // that line keeps tests from sending requests before it listens.
            process.StandardOutput.ReadLine();
            proxy = "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    public class JobTests : IClassFixture<Hosts>
    {
        private static readonly string appPath = Hosts.root + "/src/bin/Debug/net48";
        private readonly Hosts hosts;
        /// <summary>
        /// xUnit constructs the class again for each test, so every test gets a fresh empty folder.
        /// </summary>
        private readonly string dir = NewFolder();

        public JobTests(Hosts hosts)
        {
            this.hosts = hosts;
        }

        internal static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "imgtgr-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        internal static void Picture(string path, int grey)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bitmap = new Bitmap(120, 90))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.FromArgb(grey, grey, grey));
                }
                bitmap.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// runs a command and returns what it printed
        /// </summary>
        private string Run(string program, params string[] args)
        {
            // Every argument is wrapped in quotes so that paths containing spaces stay single
            // arguments.
            var start = new ProcessStartInfo(program, string.Join(" ", args.Select(x => "\"" + x + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_BROWSER_ENGINE"] = "webkit";
            start.EnvironmentVariables["MONO_PATH"] = Hosts.root + "/stubs/browser/bin/Debug/net48";
            start.EnvironmentVariables["http_proxy"] = hosts.proxy;
            using (Process process = Process.Start(start))
            {
                // Closing standard input makes any console read in the child end at once instead
                // of blocking the test.
                process.StandardInput.Close();
                // All output is read before WaitForExit, so a full output pipe cannot stall the
                // child while the test waits.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private string Imgtgr(params string[] args)
        {
            return Run("mono", new[] {appPath + "/imgtgr.exe"}.Concat(args).ToArray());
        }

        private string Keywords(string path)
        {
            // -s3 prints only the value, with several keywords joined by ", "; Trim removes the
            // trailing newline, and an untagged file gives "".
            return Run("exiftool", "-s3", "-keywords", path).Trim();
        }

        private void WriteList(string name, params string[] paths)
        {
            // Encoding.Unicode is UTF-16 with a byte order mark, and the generate test reads g.txt
            // back with the same encoding.
            File.WriteAllLines(appPath + "/" + name, paths, Encoding.Unicode);
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            string output = Imgtgr();
            Assert.StartsWith("usage: imgtgr.exe", output);
            Assert.Contains("-lg [dir] [optional outpath]", output);
        }

        [Fact]
        public void GenerateListsEveryImageUnderTheFolder()
        {
            Picture(dir + "/a.jpg", 0);
            Picture(dir + "/sub/b.png", 0);
            File.WriteAllText(dir + "/notes.txt", "");
            // The file starts with six long lines, so a rewrite that left old text behind would
            // show up as extra entries; notes.txt must not be listed.
            WriteList("g.txt", Enumerable.Repeat(dir + "/a long name that must not stay behind.png", 6).ToArray());

            Imgtgr("-g", dir, "g.txt");

            string[] list = File.ReadAllLines(appPath + "/g.txt", Encoding.Unicode);
            Assert.Equal(new[] {dir + "/a.jpg", dir + "/sub/b.png"}, list.OrderBy(x => x));
        }

        [Fact]
        public void GenerateRefusesAMissingFolderOrFileName()
        {
            Assert.Contains("Invalid directory : " + dir + "/none", Imgtgr("-g", dir + "/none", "g.txt"));
            Assert.Contains("Invalid number of parameters", Imgtgr("-g", dir));
        }

        [Fact]
        public void PbzGetsTheProgramsFolder()
        {
            const string entry = "{0c7e55b6-6ebc-430a-9676-266c45f3c47f}.pbf";
            File.Delete(appPath + "/t.pbz");
            using (ZipArchive zip = ZipFile.Open(appPath + "/t.pbz", ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
            {
                // The old path is longer than appPath, so the new value must replace it completely
                // rather than overwrite only its start.
                writer.Write("<doc><param name=\"a\" value=\"b\"/><param name=\"path\" value=\"C:\\a folder far longer than the new one\\\"/></doc>");
            }

            // Only the file name counts: the archive lies in appPath, not under elsewhere, and is
            // still expected to be updated.
            Assert.Contains("pbz updated", Imgtgr("-p", "elsewhere/t.pbz"));

            var doc = new XmlDocument();
            using (ZipArchive zip = ZipFile.OpenRead(appPath + "/t.pbz"))
            {
                doc.Load(zip.GetEntry(entry).Open());
            }
            // The second param element is the path, and its second attribute is value.
            Assert.Equal(appPath + "\\", doc.GetElementsByTagName("param")[1].Attributes[1].Value);
            Assert.Contains("none.pbz Not found", Imgtgr("-p", "none.pbz"));
        }

        [Fact]
        public void MoveTakesOnlyTaggedFiles()
        {
            Picture(dir + "/from/a.png", 0);
            Picture(dir + "/from/b.png", 0);
            Picture(dir + "/from/c.png", 0);
            Picture(dir + "/to/a.png", 0);
            // Only a and b get a keyword, so c must stay behind.
            Run("exiftool", "-overwrite_original", "-iptc:keywords=cat", dir + "/from/a.png", dir + "/from/b.png");

            Assert.Contains("2 Tagged Files Moved", Imgtgr("-m", dir + "/from", dir + "/to"));

            Assert.Equal(new[] {"c.png"}, Directory.GetFiles(dir + "/from").Select(Path.GetFileName));
            // to/a.png already exists, so the moved file is expected as a(1).png and the existing
            // one keeps no keywords.
            Assert.Equal("cat", Keywords(dir + "/to/a(1).png"));
            Assert.Equal("cat", Keywords(dir + "/to/b.png"));
            Assert.Equal("", Keywords(dir + "/to/a.png"));
        }

        [Fact]
        public void ListTagsAndMovesTheImagesThatMatch()
        {
            Picture(dir + "/cat.png", 255);
            // White matches cat at 100% and dog at 78% (gap 55, 55*100/255 = 21.6). The expected
            // list keeps the existing keywords first, turns the space into an underscore and does
            // not add cat again after Cat.
            Run("exiftool", "-overwrite_original", "-iptc:keywords=Cat", "-iptc:keywords=big ears", dir + "/cat.png");
            Picture(dir + "/black.png", 0);
            // An empty file and a missing file count among the four entries but are not tagged, so
            // the result is 1/4.
            File.WriteAllBytes(dir + "/empty.png", new byte[0]);
            WriteList("l.txt", dir + "/cat.png", dir + "/black.png", dir + "/empty.png", dir + "/missing.png");
            Picture(dir + "/out/cat.png", 0);

            string output = Imgtgr("-l", "l.txt", dir + "/out");

            Assert.Equal("Cat, big_ears, furry, animal", Keywords(dir + "/out/cat(1).png"));
            Assert.Equal("", Keywords(dir + "/out/cat.png"));
            Assert.Equal("", Keywords(dir + "/black.png"));
            Assert.False(File.Exists(dir + "/empty.png"));
            Assert.Contains("Could not find: " + dir + "/missing.png", output);
            Assert.EndsWith("Finish Tagging 1/4", output);
        }

        [Fact]
        public void ListWithoutOutpathMovesToTheFolderInOutpathFile()
        {
            Picture(dir + "/cat.png", 255);
            WriteList("o.txt", dir + "/cat.png");
            Directory.CreateDirectory(dir + "/out");
            // With no outpath argument, the folder named in outpath.txt is used; the file is
            // deleted in finally so it cannot change other tests.
            File.WriteAllText(appPath + "/outpath.txt", dir + "/out");
            try
            {
                Imgtgr("-l", "o.txt");
            }
            finally
            {
                File.Delete(appPath + "/outpath.txt");
            }

            Assert.Equal("cat, furry, animal", Keywords(dir + "/out/cat.png"));
        }

        [Fact]
        public void BestMatchUnderSeventyPercentIsNotTaken()
        {
            //61% like the dog
            Picture(dir + "/grey.png", 100);
            WriteList("u.txt", dir + "/grey.png");

            // Level 100 scores 61% against dog (gap 100, 100 - 39.2) and 39% against cat, which
            // the page drops as below 50. The best match is therefore under 70, and with -u the
            // upload address is expected in the output.
            string output = Imgtgr("-u", "-l", "u.txt", dir);

            Assert.Contains(">> http://a.pomf.se/", output);
            Assert.Contains("Could not find tags", output);

            Assert.Equal("", Keywords(dir + "/grey.png"));
        }

        [Fact]
        public void GenerateAndListTagsEveryMatchingImageUnderTheFolder()
        {
            Picture(dir + "/in/cat.png", 255);
            Picture(dir + "/in/sub/cat2.png", 255);
            Picture(dir + "/in/black.png", 0);
            Directory.CreateDirectory(dir + "/out");

            // The two white images, including cat2.png in a subfolder, match cat; the black one
            // scores 0% against cat and 22% against dog, so it stays in place: 2/3.
            Assert.EndsWith("Finish Tagging 2/3", Imgtgr("-v", "-lg", dir + "/in", dir + "/out"));

            Assert.Equal("cat, furry, animal", Keywords(dir + "/out/cat2.png"));
            Assert.True(File.Exists(dir + "/out/cat.png"));
            Assert.True(File.Exists(dir + "/in/black.png"));
        }
    }
}
