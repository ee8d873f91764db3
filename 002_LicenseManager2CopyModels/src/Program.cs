using System;
using System.Collections.Generic;
using System.IO;

namespace LicenseManager2.CopyModels
{
    class Program
    {
        private static string _voiceFolder
        {
            get
            {
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                return Path.Combine(folder, "Pelmenex", "Voices");
            }
        }
        static void Main(string[] args)
        {
            if (!Directory.Exists(_voiceFolder))
            {
                Directory.CreateDirectory(_voiceFolder);
            }

            if (args.Length > 0)
            {
                var sourceFile = args[0];
                var files = new List<string>();

                var directory = Path.GetDirectoryName(sourceFile);
                files.AddRange(Directory.GetFiles(directory, "*.dat"));
                var zipFile = Path.Combine(directory, "WindowsPlayer_Signed.zip");

                if (File.Exists(zipFile))
                {
                    files.Add(zipFile);
                }

                foreach (var file in files)
                {
                    var newFile = Path.Combine(_voiceFolder, Path.GetFileName(file));
                    if (!File.Exists(newFile))
                    {
                        File.Copy(file, newFile);
                        Console.WriteLine($"Copying [dat] -> [{newFile}]");
                    }
                }
            }
        }
    }
}
