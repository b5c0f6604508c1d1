/*
 * Updates an application in place from a zip archive, taking the archive path, the target
 * executable path and a process name as arguments. It waits for any running process with that name
 * whose executable path matches the target to exit. It then extracts the archive beside the target
 * and relaunches it.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Deploy.Client
{
    class Program
    {
        static void Main(string[] args)
        {
            // Needs the archive, the executable path and the process name.
            if(args.Length < 3)
            {               
                return;
            }

            try
            {
                foreach(var process in Process.GetProcessesByName(args[2]))
                {
                    try
                    {
                        // Reading MainModule can throw for processes it cannot inspect; such
                        // processes are skipped by the empty catch.
                        if(process.MainModule.FileName.Equals(args[1]))
                        {     
                            Console.WriteLine("Program kapatılıyor!");
                            process.WaitForExit();                   
                        }
                    }
                    catch(Exception)
                    {

                    } 
                }

                Console.WriteLine("Dosyalar Kopyalanıyor!");

                string dosyaYolu = Path.GetDirectoryName(args[1]);

                string hedefKlasor = Path.GetFullPath(string.IsNullOrEmpty(dosyaYolu) ? "." : dosyaYolu);
                // The trailing separator makes the prefix test exact: "C:\app\" does not match
                // "C:\app2\x.dll", while "C:\app" would.
                if (!hedefKlasor.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    hedefKlasor += Path.DirectorySeparatorChar;
                }

                ZipStorer zipStorer = ZipStorer.Open(args[0], FileAccess.Read);
                var list = zipStorer.ReadCentralDir();
                for (int i = 0; i < list.Count; i++)
                {
                    ZipStorer.ZipFileEntry entry = list[i];
                    string hedefYol = Path.Combine(dosyaYolu, entry.FilenameInZip);
                    // Entries that resolve outside the target folder, such as "..\evil.dll", are
                    // skipped.
                    if (!Path.GetFullPath(hedefYol).StartsWith(hedefKlasor, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    zipStorer.ExtractFile(entry, hedefYol);
                }
                zipStorer.Close();

                System.Diagnostics.ProcessStartInfo Proc = new System.Diagnostics.ProcessStartInfo();
                Proc.FileName = args[1];
                Console.WriteLine("Uygulama Tekrar Açılıyor.");            
                // Any failure in waiting, extracting or launching is printed, and the program then
                // ends.
                System.Diagnostics.Process.Start(Proc);

            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
           
        }
    }
}
