using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace imgtgr
{
    public class Taglib
    {
        public static string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private static ImageCodecInfo ci = null;
        /// <summary>
        /// exiftool is expected beside the executable.
        /// </summary>
        private static string exifPath = appPath + @"\exiftool.exe";
        private static bool dbg = true;

        /// <summary>
        /// The extensions are lowercase with a leading dot. They are compared case-insensitively
        /// when scanning and against lowercased extensions when processing.
        /// </summary>
        private static List<string> extensions = new List<string>(new[] {".jpg", ".gif", ".png", ".bmp", ".tiff"});

        public static int numtotal = 0;
        public static int numsuccess = 0;
        public static bool generatelist = false;
        private const string outputpathfile = "/outpath.txt";

        public static void InitPBZ(string arg)
        {
            // Only the file name is kept, so the .pbz file must sit beside the executable.
            string path = appPath + "\\" + Path.GetFileName(arg);
            if (!File.Exists(path) || Path.GetExtension(path) != ".pbz")
            {
                Console.WriteLine(String.Format("{0} Not found", path));
                return;
            }
            try
            {
                using (FileStream zipToOpen = new FileStream(path, FileMode.Open))
                {
                    using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
                    {
                        ZipArchiveEntry pbfEntry = archive.GetEntry("{0c7e55b6-6ebc-430a-9676-266c45f3c47f}.pbf");
                        XmlDocument doc = new XmlDocument();
                        // No external resources are fetched while the document loads.
                        doc.XmlResolver = null;
                        // Update mode allows one open stream per entry, so this reader is disposed
                        // before the entry is opened again for writing.
                        using (StreamReader reader = new StreamReader(pbfEntry.Open()))
                        {
                            doc.Load(reader);
                        }
                        // The second attribute of the second param element holds the path. It is
                        // compared with the app directory including a trailing backslash.
                        string str = doc.GetElementsByTagName("param")[1].Attributes[1].Value;
                        string newpath = appPath + "\\";
                        Console.WriteLine(String.Format("old:{0}, new:{1} ", str, newpath));
                        // An archive that already holds this path is left unwritten.
                        if (str != newpath)
                        {
                            doc.GetElementsByTagName("param")[1].Attributes[1].Value = newpath;
                            using (Stream entryStream = pbfEntry.Open())
                            {
                                //drop the old content so a shorter document leaves nothing behind
                                entryStream.SetLength(0);
                                using (StreamWriter writer = new StreamWriter(entryStream))
                                {
                                    doc.Save(writer);
                                    Console.WriteLine("pbz updated");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.Write(e);
            }
        }

        private static void MoveTagged(string fromPath, string toPath)
        {
            if (Directory.Exists(fromPath) == false || Directory.Exists(toPath) == false)
            {
                return;
            }

            // Only the top level of the source directory is scanned.
            string[] list = Directory.GetFiles(fromPath);
            if (list == null)
            {
                return;
            }
            int count = 0;
            for (int i = 0; i < list.Length; i++)
            {
                if (HasTags(list[i]))
                {
                    int copynumber = 1;
                    var fileonly = toPath + "/" + Path.GetFileNameWithoutExtension(list[i]);
                    var extension = Path.GetExtension(list[i]);
                    string newfilename = toPath + "/" + Path.GetFileName(list[i]);
                    // The numbering matches the move step in ProcessFiles, for example a(1).jpg,
                    // then a(2).jpg.
                    while (File.Exists(newfilename))
                    {
                        newfilename = string.Format("{0}({1}){2}", fileonly, copynumber, extension);
                        copynumber++;
                    }

                    File.Move(list[i], newfilename);
                    count++;
                }
            }
            DebugOutput(count + " Tagged Files Moved", true);
        }

        /// <summary>
        /// process files
        /// </summary>
        /// <param name="args">command line arguments</param>
        /// <param name="timedelay">delay between processing in seconds</param>
        /// <returns>false on invalid parameters, errors or list generation only</returns>
        public static bool ProcessFiles(string[] args, int timedelay)
        {
            string outdir = string.Empty;
            List<string> lst = new List<string>(args);

            bool filemove = lst.Remove("-m");
            bool debug = lst.Remove("-v") || dbg;
            bool outurl = lst.Remove("-u");
            // -lg must be tested with Contains before the next line removes it. Otherwise -lg
            // would turn on only list processing and skip generation.
            generatelist = lst.Remove("-g") || lst.Contains("-lg");
            // Removing at most one of -l and -lg leaves lst[0] as the list file or the directory,
            // and lst[1] as the optional outpath.
            bool inlist = lst.Remove("-l") || lst.Remove("-lg");
            //Tags pbz files with the correct path
            bool pbz = lst.Remove("-p");

            if (filemove)
            {
                // -m needs two existing directories and reports true either way.
                if (lst.Count > 1 && lst[0] != string.Empty && lst[1] != string.Empty)
                {
                    MoveTagged(lst[0], lst[1]);
                }
                return true;
            }

            if (pbz)
            {
                if (Path.GetExtension(lst[0]).ToLower() == ".pbz")
                {
                    InitPBZ(lst[0]);
                }
                // -p reports true whether or not the archive was processed.
                return true;
            }

            List<string> filelist = new List<string>();
            if (generatelist)
            {
                // -g needs a directory and a list file name. -lg needs only the directory.
                if (lst.Count < (inlist ? 1 : 2))
                {
                    Console.WriteLine("Invalid number of parameters");
                    return false;
                }
                string root = lst[0];
                //-lg writes no list file and leaves its arguments in place, the outpath second as with -l
                string filename = inlist ? string.Empty : lst[1];
                if (root == null || root == string.Empty || (!inlist && (filename == null || filename == string.Empty)))
                {
                    Console.WriteLine("Invalid number of parameters");
                }
                else
                {
                    try
                    {
                        if (Directory.Exists(root) == false)
                        {
                            Console.WriteLine("Invalid directory : " + root);
                        }
                        else
                        {
                            //search through directory tree and enumerate everything image file with additional extensions
                            var fileEntries = Directory.GetFiles(root, "*.*", SearchOption.AllDirectories)
                                .Where(x => extensions.Any(e => x.EndsWith(e, StringComparison.OrdinalIgnoreCase)));

                            // With -lg the writer is null, and using accepts null. The list file
                            // is UTF-16 with a byte order mark, which the StreamReader at the
                            // list-reading step detects.
                            using (StreamWriter listWriter = inlist ? null : new StreamWriter(File.Create(appPath + "\\" + filename),
                                Encoding.Unicode))
                            {
                                foreach (string fileName in fileEntries)
                                {
                                    if (inlist) //if we are also in list mode then append file to running list
                                    {
                                        filelist.Add(fileName);
                                    }
                                    else //otherwise write to a file
                                    {
                                        listWriter.WriteLine(fileName);
                                    }
                                }
                            }
                        }
                    }
                    catch (DirectoryNotFoundException e)
                    {
                        Console.Write(e.Message);
                    }
                }
                // -g alone stops after writing the list and reports false, as documented.
                if (!inlist)
                {
                    return false;
                }
            }

            if (inlist)
            {
                // The list file is resolved against the app directory. Anything but a .txt file is
                // not read, so under -lg the directory argument adds nothing here.
                string fullpath = appPath + "\\" + lst[0];
                string ext = Path.GetExtension(fullpath).ToLower();
                if (ext == ".txt")
                {
                    using (StreamReader listsw = new StreamReader(File.OpenRead(fullpath)))
                    {
                        while (!listsw.EndOfStream)
                        {
                            filelist.Add(listsw.ReadLine());
                        }
                    }
                }
                // The outpath argument wins if it exists. Otherwise the first line of outpath.txt
                // beside the executable is used. If neither names an existing directory, tagged
                // files stay where they are.
                if (lst.Count > 1 && Directory.Exists(lst[1]))
                {
                    outdir = lst[1];
                }
                else if (File.Exists(appPath + outputpathfile))
                {
                    using (StreamReader outputpath = new StreamReader(File.OpenRead(appPath + outputpathfile)))
                    {
                        outdir = outputpath.ReadLine();
                        if (!Directory.Exists(outdir))
                        {
                            outdir = string.Empty;
                        }
                    }
                }
            }

            // This runs after argument handling, so -m, -p and -g without -l work without exiftool
            // present.
            if (!Init()) return false;

            DebugOutput(filelist.Count + " Files", debug);
            // The total includes files that are later skipped.
            numtotal = filelist.Count;

            foreach (string path in filelist)
            {
                string extension = Path.GetExtension(path).ToLower();
                //psd files are not supported yet
                if (extension == ".psd" || !extensions.Contains(extension))
                {
                    DebugOutput("Skipping: " + path, debug);
                    continue;
                }

                // -1 stops the whole run. 0 leaves the file in place. Any positive count moves the
                // file, even when every retrieved tag was already present.
                switch (ProcessFile(path, debug, outurl))
                {
                    case -1:
                        //case where we cannot upload
                        DebugOutput("Error Quitting", debug);
                        return false;

                    case 0:
                        break;

                    default:
                        //only move if we actually added something
                        if (outdir != string.Empty)
                        {
                            //a file of the same name already there: number the copy as -m does
                            string newfilename = outdir + "/" + Path.GetFileName(path);
                            // Colliding names are numbered. For example, a.jpg becomes a(1).jpg,
                            // then a(2).jpg.
                            for (int copynumber = 1; File.Exists(newfilename); copynumber++)
                            {
                                newfilename = string.Format("{0}/{1}({2}){3}", outdir, Path.GetFileNameWithoutExtension(path), copynumber, Path.GetExtension(path));
                            }
                            File.Move(path, newfilename);
                        }
                        break;
                }

                // The pause follows every processed file, including the last, but never a skipped
                // one.
                if (filelist.Count > 1)
                {
                    Thread.Sleep(timedelay*1000);
                }
            }

            return true;
        }

        /// <summary>
        /// init after arguments have been processed and its confirmed we have a valid run
        /// </summary>
        /// <returns></returns>
        public static bool Init()
        {
            if (!File.Exists(exifPath))
            {
                Console.WriteLine("Could not find " + exifPath);
                return false;
            }

            ImageCodecInfo[] info = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo ici in info)
            {
                // Only the first JPEG codec found is kept.
                if (ici.FormatID == ImageFormat.Jpeg.Guid)
                {
                    ci = ici;
                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// small wrapper to suppress output when not running in debug
        /// </summary>
        /// <param name="str">output string</param>
        /// <param name="debug">debug</param>
        private static void DebugOutput(string str, bool debug)
        {
            if (debug)
            {
                Console.WriteLine(str);
            }
        }

        /// <summary>
        /// No new line ver
        /// </summary>
        /// <param name="str"></param>
        /// <param name="debug"></param>
        private static void DebugOutputNL(string str, bool debug)
        {
            if (debug)
            {
                Console.Write(str + " ");
            }
        }

        /// <summary>
        /// processes the file
        /// </summary>
        /// <param name="path">path to file</param>
        /// <param name="output">debug output</param>
        /// <param name="showurl"></param>
        /// <returns>returns the number of retrieved tags, 0 for no change, -1 if the upload failed</returns>
        private static int ProcessFile(string path, bool output, bool showurl)
        {
            if (!File.Exists(path))
            {
                DebugOutput("Could not find: " + path, true);
                return 0;
            }

            //delete empty files(no width or height)
            if (new FileInfo(path).Length == 0)
            {
                DebugOutput("Empty file deleted: " + path, true);
                File.Delete(path);
                return 0;
            }

            DebugOutputNL("Tag: " + path, output);

            //upload file
            string url = UploadPomf(path, output);
            if (url == null)
            {
                DebugOutput("Could not upload", true);
                // A failed upload ends the whole run, not just this file.
                return -1;
            }
            DebugOutputNL(">> " + url + " >>", output);

            string tags = string.Empty;

            //thread out iqdb process
            var t = new Thread(() =>
            {
                // 70 is the minimum similarity percentage a match needs.
                tags = QueryIQDB(url, 70, output);
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();

            List<String> currentTags = GetTags(path);
            int currTagsCount = currentTags.Count;
            var lowertags = new List<string>();
            //make a lowercase copy
            foreach (string str in currentTags)
            {
                lowertags.Add(str.ToLower());
            }
            // Join before reading tags, so the value assigned inside the thread is complete.
            t.Join();
            if (tags == null || tags.Length == 0)
            {
                DebugOutput("Could not find tags", output);
                //no matches
                return 0;
            }
            List<string> retrievedtags = SplitTags(tags);
            //find all tags retrieved that are not in the existing tags
            //note all added tags are lowercase, some booru tags are not so we use a lowercase copy
            foreach (string tag in retrievedtags)
            {
                // Matching is case-insensitive, but the retrieved tag is added with its own case.
                if (!lowertags.Contains(tag.ToLower()))
                {
                    currentTags.Add(tag);
                }
            }
            // exiftool writes only when something new was added, and numsuccess counts the files
            // written.
            if (currentTags.Count != currTagsCount)
            {
                SetTags(path, ref currentTags, false);
                numsuccess++;
            }

            DebugOutput(
                String.Format("Before {0} Retrieved {1} Current {2}", currTagsCount, retrievedtags.Count,
                    currentTags.Count), output);

            // This is the count of retrieved tags, not of added ones, and the caller uses it to
            // decide whether to move the file.
            return retrievedtags.Count;
        }

        private static string ToQuoted(string value)
        {
            //escape embedded quotes and trailing backslashes so the value stays a single argument
            string escaped = value ?? string.Empty;
            // Each run of backslashes before a quote is doubled and the quote is escaped, so the
            // quote stays inside the argument. For example, x\"y becomes x\\\"y.
            escaped = Regex.Replace(escaped, @"(\\*)""", "$1$1\\\"");
            // Trailing backslashes are doubled so that the closing quote added next is not read as
            // escaped. For example, C:\dir\ becomes "C:\dir\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return String.Format("\"{0}\"", escaped);
        }

        public static MemoryStream ResizeImage(string path)
        {
            MemoryStream mStream = null;
            using (Image img = Image.FromFile(path))
            {
                int width = 150;
                int height = 150;
                if (img.Width >= img.Height)
                {
                    // The aspect ratio is kept with the longer side at 150. For example, 300x200
                    // gives 150x100. Ceiling keeps a very thin image at least 1 pixel high:
                    // 3000x10 gives 150x1.
                    height = (int) Math.Ceiling((150f*((float) img.Height/img.Width)));
                }
                else
                {
                    width = (int) Math.Ceiling((150f*((float) img.Width/img.Height)));
                }
                using (var newImage = new Bitmap(width, height))
                {
                    newImage.SetResolution(img.HorizontalResolution, img.VerticalResolution);
                    using (Graphics gr = Graphics.FromImage(newImage))
                    {
                        gr.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        gr.DrawImage(img, 0, 0, width, height);
                        gr.Dispose();
                        img.Dispose();
                    }
                    mStream = new MemoryStream();
                    {
                        var myEncoderParameters = new EncoderParameters(1);
                        myEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long) 90);
                        // ci is the JPEG codec chosen by Init, so Init must run before any resize.
                        newImage.Save(mStream, ci, myEncoderParameters);
                        newImage.Dispose();
                    }
                }
            }
            return mStream;
        }

        /// <summary>
        /// retruns url of the uploaded image
        /// </summary>
        private static string UploadPomf(string path, bool output)
        {
            // The same boundary is used in the header, in every part and in the trailer.
            string boundary = "AaB03x";
            //resize image to smaller placeholder version
            MemoryStream ms = ResizeImage(path);
            //may not get a response so check for nulls
            if (ms == null)
            {
                return null;
            }

            //create webrequest
            HttpWebRequest wr = (HttpWebRequest) WebRequest.Create("http://pomf.se/upload.php");
            wr.Accept = "application/json";
            wr.ContentType = "multipart/form-data; boundary=" + boundary;
            wr.Method = "POST";
            wr.KeepAlive = true;
            wr.UseDefaultCredentials = true;
            wr.UserAgent = "Mozilla/5.0";

            //init stream for writer stream
            Stream rs = wr.GetRequestStream();

            //request boundary
            WriteFormContent(ref rs, boundary, ref ms, true);

            //Dispose the memory stream
            ms.Dispose();

            //close stream
            byte[] trailer = Encoding.ASCII.GetBytes(Environment.NewLine + "--" + boundary + "--");
            rs.Write(trailer, 0, trailer.Length);
            rs.Close();

            string jsonstr = null;

            try
            {
                //read response
                using (HttpWebResponse response = wr.GetResponse() as HttpWebResponse)
                {
                    if (wr.HaveResponse && response != null)
                    {
                        jsonstr = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    }
                }
            }
            catch (WebException exc)
            {
                Console.Write(exc.Message);
                if (exc.Response != null)
                    using (var resp = (HttpWebResponse) exc.Response)
                    {
                        Stream strm = resp.GetResponseStream();
                        if (strm != null)
                        {
                            using (var reader = new StreamReader(strm))
                            {
                                DebugOutput(reader.ReadToEnd(), output);
                                Console.Write(exc);
                            }
                        }
                        else
                            Console.Write(exc.Message);
                    }
            }

            if (jsonstr == null)
            {
                return null;
            }

            try
            {
                JObject results = JObject.Parse(jsonstr);
                // A false success flag falls through and returns null, just like a parse failure.
                if (results["success"].Value<bool>())
                {
                    // Only the first uploaded file's url is used.
                    return "http://a.pomf.se/" + results["files"][0]["url"];
                }
            }
            catch (Exception e)
            {
                Console.Write(e);
                return null;
            }
            return null;
        }

        /// <summary>
        /// write the request form body
        /// </summary>
        /// <param name="requeststream">webrequest stream</param>
        /// <param name="boundary">boundary value used for encapsulation</param>
        /// <param name="ms">image data to be uploaded</param>
        /// <param name="firstEntry">adds the id field before the file</param>
        private static void WriteFormContent(ref Stream requeststream, string boundary, ref MemoryStream ms, bool firstEntry)
        {
            string newLine = Environment.NewLine;
            string boundaryLine = String.Format("--{0}" + newLine, boundary);

            // {0} is left for the field name, which is filled in below.
            string commoninfo = boundaryLine + "Content-Disposition: form-data; name=\"{0}\"";
            //see postdata for id field
            string datastr = string.Empty;
            if (firstEntry)
            {
                // The id field is sent with an empty value.
                datastr = String.Format(commoninfo + newLine + newLine, "id");
            }
            // The leading newline belongs to the boundary delimiter and ends the previous part.
            datastr += String.Format(newLine + commoninfo + "; filename=\"{1}\"" + newLine + "Content-Type: image/jpg" +
                                     newLine + newLine, "files[]", "1.jpg"); //filename shouldnt matter here

            byte[] buf = Encoding.ASCII.GetBytes(datastr);
            requeststream.Write(buf, 0, buf.Length);
            // GetBuffer can be longer than the data, so Length bounds the write. The stream
            // position after Save does not matter here.
            requeststream.Write(ms.GetBuffer(), 0, (int) ms.Length);
        }

        /// <summary>
        /// query iqdb with the uploaded image and return the tags of the best match
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static string QueryIQDB(string path, int minimumMatchPercent, bool output)
        {
            string retStr = string.Empty;

            //navigate to IQDB and get html
            WebBrowser browser = new WebBrowser();
            browser.ScriptErrorsSuppressed = true;
            browser.ScrollBarsEnabled = false;
            browser.Navigate("iqdb.org/?url=" + path);
            // This polls while pumping messages, since the control only loads while its thread's
            // message loop runs.
            while (browser.ReadyState != WebBrowserReadyState.Complete)
            {
                Application.DoEvents();
            }
            HtmlElementCollection res = browser.Document.GetElementsByTagName("table");
            browser.Dispose();
            int currentMatch = 0;
            if (res == null)
            {
                DebugOutput("no html to parse", output);
            }
            // ReSharper disable once PossibleNullReferenceException
            foreach (HtmlElement element in res)
            {
                //best match first
                if (element.InnerHtml.Contains("Best match") || element.InnerHtml.Contains("Additional match"))
                {
                    //parse match percentage
                    int percentIndex = element.InnerHtml.LastIndexOf("%");
                    // The number is taken between the last '>' before the last '%' and that '%'.
                    // For example, ">85% similarity" gives "85".
                    int start = element.InnerHtml.LastIndexOf(">", percentIndex) + 1;
                    string str = element.InnerHtml.Substring(start, percentIndex - start);
                    int matchval = Convert.ToInt16(str);
                    //anything below the minimum match percentage is ignored
                    if (matchval >= minimumMatchPercent && matchval >= currentMatch)
                    {
                        currentMatch = matchval;
                        HtmlElementCollection linkParse = element.GetElementsByTagName("img");
                        string s = linkParse[0].GetAttribute("alt");
                        //alt text always starts with something like "85% similarity G:" seek past the colon
                        //some images return [IMG]
                        int last = s.LastIndexOf(":") + 1;
                        s = s.Substring(last, s.Length - last);
                        // Among qualifying matches, the longest tag text wins. A bare [IMG] is
                        // never taken.
                        if (s.Length > retStr.Length && s != "[IMG]")
                        {
                            retStr = s;
                        }
                    }
                }
                else if (element.InnerHtml.Contains("No relevant"))
                {
                    //if there were no relevant returns give up
                    return null;
                }
            }
            return retStr;
        }

        /// <summary>
        /// check if image has existing tags
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static bool HasTags(string path)
        {
            string retstr = ExeExifTool("-keywords " + ToQuoted(path));
            // Any output at all from exiftool counts as existing tags.
            return retstr != string.Empty;
        }

        /// <summary>
        /// Get Exif keywords using exiftool 
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static List<string> GetTags(string path)
        {
            string retstr = ExeExifTool("-keywords " + ToQuoted(path));
            if (retstr == string.Empty)
            {
                return new List<string>();
            }
            //Process will return something like :"Keywords                        : 1boy, highres, sample" and we want to seek past the second colon
            int index = retstr.IndexOf(':') + 2;
            //cut off everything before the list of tags
            retstr = retstr.Substring(index, retstr.Length - index);
            List<string> lst = SplitTags(retstr);
            lst.RemoveAll(x => x == "");
            return lst;
        }

        /// <summary>
        /// Pass in a comma or space seperated list of tags and it will be returned as a IList of tags
        /// </summary>
        /// <param name="str">list of tags</param>
        /// <returns></returns>
        private static List<string> SplitTags(string str)
        {
            string retstr = str.Trim(); //remove whitespace at start and end of string
            retstr = Regex.Replace(retstr, ", ", ","); //convert ", " to ","
            //check if separation by comma is being used
            if (retstr.Contains(","))
            {
                retstr = Regex.Replace(retstr, " ", "_");
                //convert ' ' to '_'
            }
            retstr = Regex.Replace(retstr, ",", " "); //convert ',' to ' '
            //convert string to a list or whatever array it is
            string[] result = Regex.Split(retstr, " "); //split into items
            List<string> lst = new List<string>();
            //replace spaces with underscores
            for (int i = 0; i < result.Length; i++)
            {
                lst.Add(Regex.Replace(result[i], " ", "_"));
            }
            //remove empty entries
            lst.RemoveAll(x => x == "");
            return lst;
        }

        /// <summary>
        /// write exif argument(s) using exiftool.exe
        /// </summary>
        /// <param name="args">arguments</param>
        /// <returns></returns>
        private static string ExeExifTool(string args)
        {
            var processstart = new ProcessStartInfo();
            processstart.FileName = exifPath;
            processstart.Arguments = args;
            processstart.UseShellExecute = false;
            processstart.RedirectStandardOutput = true;
            processstart.CreateNoWindow = true;
            using (var process = Process.Start(processstart))
            {
                using (var reader = process.StandardOutput)
                {
                    // ReadToEnd returns once exiftool closes its output. Only standard output is
                    // captured.
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// remove or replace iptc keywords
        /// </summary>
        /// <param name="tags">tags</param>
        /// <param name="clear">clear/write tags</param>
        private static void SetTags(string path, ref List<string> tags, bool clear)
        {
            if (!clear)
            {
                // -sep ", " makes exiftool split the joined string back into separate keywords.
                // The write replaces the whole keyword list, which is why every current tag is
                // passed, not only the new ones.
                ExeExifTool("-sep \", \" -iptc:keywords=" +
                            ToQuoted(string.Join(", ", tags.ToArray())) + " " + ToQuoted(path));
            }
            else
            {
                // This clears every IPTC field, not just the keywords.
                ExeExifTool("-iptc:all= " + ToQuoted(path));
            }
        }
    }
}
