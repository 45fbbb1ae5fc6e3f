/*
 * Maps product keys to fixed hardware settings and runs certification around them.
 * CreateProductInfo asks the external CheckModelCode.exe, once per key, whether that key is
 * certified. It writes the first accepted row's camera count, language, group count and macro flag
 * to text files under StartUpApp.RootDir and returns that row, or throws if no key is accepted.
 * The getCertifyCommand overloads find a row's certification script on mounts usb0 to usb7 and
 * build a command line, which execCreateCertificationFile runs before ending the process with exit
 * code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

namespace StartUpSwitcher
{
    class ProductInfo
    {
        public string modelName{get; private set;}
        public int cameraCount{get; private set;}
        public int aileunCount{get; private set;}
        public string language{get; private set;}
        public int groupCount{get; private set;}
        public bool isMacroAction{get; private set;}
        public bool enableModelChage{get; private set;}
        public string certificationFile{get;private set;}

        static public readonly string camera99Model = "CHOY";
        static public readonly string camera36Model = "CHOY_36";
        static public readonly string camera16Model = "CHOY_16";
        static public readonly string camera04Model = "CHOY_4";
        static public readonly string Fenvemex99Model = "CHOY_FENVEMEX";

        /// <summary>
        /// Arguments are model name, camera count, aileun count, language, group count, macro flag,
        /// model-change flag and script path. For example, the camera04Model row gives 4 cameras, 1
        /// aileun, language jp, group 0, no macro and model change enabled, with a script path
        /// relative to a USB mount root.
        /// </summary>
        static private Dictionary<string, ProductInfo> products =
        new Dictionary<string, ProductInfo>()
        {
            {camera99Model, new ProductInfo("AS-C2099", 99, 10, "jp", 0, false, true,  "choystick"+Path.DirectorySeparatorChar+"certification.sh") }
            , {camera36Model, new ProductInfo("AS-C2036", 36, 9, "jp", 0, false, true,  "choystick"+Path.DirectorySeparatorChar+"certification36.sh") }
            , {camera16Model, new ProductInfo("AS-C2016", 16, 4, "jp", 0, false, true,  "choystick"+Path.DirectorySeparatorChar+"certification16.sh") }
            , {camera04Model, new ProductInfo("AS-C2004", 4, 1, "jp", 0, false, true,  "choystick"+Path.DirectorySeparatorChar+"certification4.sh") }
            , {Fenvemex99Model, new ProductInfo("AS-C2099H", 99, 10, "en", 4, true, false,  "choystick"+Path.DirectorySeparatorChar+"certificationFenvemex.sh") }
        };   

        public ProductInfo(string modelName, int cameraCount, int aileunCount, string language, int groupCount, bool macro, bool modelChage, string certificationFile)
        {
            this.modelName = modelName;
            this.cameraCount = cameraCount;
            this.aileunCount = aileunCount;
            this.language = language;
            this.groupCount = groupCount;
            this.isMacroAction = macro;
            this.enableModelChage = modelChage;
            this.certificationFile = certificationFile;
        }

        /// <summary>
        /// Tries usb0 through usb7 in order and answers for the first mount that holds the script;
        /// no match returns an empty string and an unknown key throws KeyNotFoundException. RootDir
        /// is joined without a separator, so it must already end with one.
        /// </summary>
        static public string getCertifyCommand(string productKey)
        {
            ProductInfo row = products[productKey];

            for(int i=0;i <= 7; ++i) {
                string path = StartUpApp.RootDir 
                    + "media" + Path.DirectorySeparatorChar 
                    + "usb" + i + Path.DirectorySeparatorChar;

                // Example on a / system with the script only on usb3: the result is
                // RootDir/media/usb3/choystick/certification4.sh, a space, then
                // RootDir/media/usb3/, so the script gets its mount directory as its first
                // argument.
                if (File.Exists(path + row.certificationFile)) {
                    return path + row.certificationFile + " " + path;
                }
            }
            
            return "";
        }

        /// <summary>
        /// Falls back to the 4-camera model whenever custom_made.txt is missing, unreadable or
        /// holds anything other than FENVEMEX after trimming.
        /// </summary>
        static public string getCertifyCommand()
        {
            try {
                // The false argument turns off byte-order-mark detection; a missing file or
                // directory throws here and lands in the empty catch, giving the 4-camera
                // fallback.
                var r = new StreamReader(StartUpApp.RootDir + $"opt{Path.DirectorySeparatorChar}valraVio{Path.DirectorySeparatorChar}custom_made.txt", false);
                var model = r.ReadToEnd();
                r.Close();
                model = model.Trim();

                // Equals is an ordinal, case-sensitive comparison, so lowercase text also falls
                // back.
                if (model.Equals("FENVEMEX")) {
                    return getCertifyCommand(Fenvemex99Model);
                }
            }
            catch {

            }

            return getCertifyCommand(camera04Model);
        }

        /// <summary>
        /// The cmd string from getCertifyCommand goes to StartUpApp.ExecCommand with /bin/sh. When
        /// isReboot is set, an empty reboot.txt is created, or truncated if present, in the entry
        /// assembly's directory, and the using block closes it at once. The process then ends with
        /// exit code 1 either way.
        /// </summary>
        static public void execCreateCertificationFile(string cmd, bool isReboot)
        {
            // execute certify command
            StartUpApp.ExecCommand("/bin/sh", cmd);

                if (isReboot) {
                    var entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
                    var entryPath = entryAssembly.Location;
                    entryPath = entryPath.Substring(0, entryPath.LastIndexOf(Path.DirectorySeparatorChar));
                    using(File.Create( string.Format("{0}{1}reboot.txt", entryPath, Path.DirectorySeparatorChar))) {}
                }

            Environment.Exit(1);
        }

        /// <summary>
        /// Returns true only when the checker's whole standard output, trimmed, is exactly OK; its
        /// exit code is not read. An exception from Start, such as a missing executable, is outside
        /// the try and reaches the caller.
        /// </summary>
        static public bool checkCertification(String key)
        {
            var entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
            var entryPath = entryAssembly.Location;
            entryPath = entryPath.Substring(0, entryPath.LastIndexOf(Path.DirectorySeparatorChar));

            var p = new Process();
            p.StartInfo.FileName = entryPath + $"{Path.DirectorySeparatorChar}CheckModelCode.exe";
            p.StartInfo.Arguments = key;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            
            p.Start();

            bool retv = false;
            try {
                var stderr = p.StandardOutput.ReadToEnd();
                stderr = stderr.Trim();
                if (stderr.Equals("OK")) {
                    retv = true;
                }
            }
            catch {
                
            }
            p.Close();

            return retv;
        }

        /// <summary>
        /// Runs the checker once per key in the dictionary's enumeration order and keeps the first
        /// accepted row; each file below is overwritten, not appended to.
        /// </summary>
        static public ProductInfo CreateProductInfo()
        {
            foreach(var pair in products) {
                if (checkCertification(pair.Key)) {
                        var entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
                        var entryPath = entryAssembly.Location;
                        entryPath = entryPath.Substring(0, entryPath.LastIndexOf(Path.DirectorySeparatorChar));

                        // create device config file ( cameras.txt )
                        var sr = new StreamWriter(StartUpApp.RootDir + $"dev{Path.DirectorySeparatorChar}shm{Path.DirectorySeparatorChar}cameras.txt", false);
                        sr.WriteLine($"{pair.Value.cameraCount}");
                        sr.Close();

                        
                        var sr2 = new StreamWriter(StartUpApp.RootDir + $"opt{Path.DirectorySeparatorChar}valraVio{Path.DirectorySeparatorChar}lang.txt", false);
                        sr2.WriteLine(pair.Value.language??"");
                        sr2.Close();

                        var sr3 = new StreamWriter(StartUpApp.RootDir + $"opt{Path.DirectorySeparatorChar}valraVio{Path.DirectorySeparatorChar}group.txt", false);
                        // group.txt gets the plain decimal group count and macro.txt gets true or
                        // false in lowercase.
                        sr3.WriteLine(pair.Value.groupCount.ToString().ToLower()??"");
                        sr3.Close();

                        var sr4 = new StreamWriter(StartUpApp.RootDir + $"opt{Path.DirectorySeparatorChar}valraVio{Path.DirectorySeparatorChar}macro.txt", false);
                        sr4.WriteLine(pair.Value.isMacroAction.ToString().ToLower()??"");
                        sr4.Close();

                        Console.WriteLine("Pass Certification");
                        Console.WriteLine($"  cameras  ={pair.Value.cameraCount}");
                        Console.WriteLine($"  aileuns  ={pair.Value.aileunCount}");
                        Console.WriteLine($"  language =" + pair.Value.language);
                        Console.WriteLine($"  group    ={pair.Value.groupCount}");
                        Console.WriteLine($"  macro    ={pair.Value.isMacroAction}");
                        // aileunCount and enableModelChage are only printed; no file receives
                        // them.
                        Console.WriteLine($"  chage    ={pair.Value.enableModelChage}");

                        return pair.Value;
                }
            }
            
                // Reached only when the checker accepts no key, so the caller gets this exception
                // instead of a row.
                Console.WriteLine("Certification Error");
                throw new Exception("Certification Error");
        }
    }
}
