/*
 * Resets three client-side caching values under the workstation service's Parameters registry key
 * to a DWORD zero, reporting each step on the console in colour. After a banner and a keypress,
 * Main opens the key for writing and handles each value in turn: it reads and reports the current
 * value, then always writes zero, whatever the read showed. Each read and each write has its own
 * try/catch, so a failure on one value is printed and the run continues with the next. The console
 * colour is shared state: each step sets it before printing, and each finally block puts it back
 * to white.
 */
using Microsoft.Win32;
using System;

namespace SelroLor.Tools.SmbClientRepair
{
    internal class Program
    {
        /// <summary>
        /// Path relative to HKEY_LOCAL_MACHINE. It is opened writable below, which normally needs
        /// an elevated process.
        /// </summary>
        private const string BaseRegistryPath = @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters";

        /// <summary>
        /// Value names under BaseRegistryPath. Each is handled in the same read-then-write
        /// sequence, in the order FileInfo, FileNotFound, Directory.
        /// </summary>
        private const string DirectoryCacheLifetime = "DirectoryCacheLifetime";

        private const string FileInfoCacheLifetime = "FileInfoCacheLifetime";

        private const string FileNotFoundCacheLifetime = "FileNotFoundCacheLifetime";

        /// <summary>
        /// Takes no arguments. It runs once from start to finish, with no loop or retry, and the
        /// two ReadKey calls are its only interaction with the user.
        /// </summary>
        public static void Main(string[] args)
        {
            // The banner describes the tool's purpose and warns the user to close applications and
            // stop network copies before continuing.
            Console.WriteLine("SmbClientRepair - Tento nástroj slúži na opravu niektorých parametrov pre SMB 3.0 klienta v registroch, ktoré môžu spôsobovať poškodzovanie MDB databáz pri sieťovom prístupe.");
            Console.WriteLine("Copyright © 2020 SELROLOR s.r.o.");
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine();
            Console.WriteLine("UPOZORNENIE!!!");
            Console.WriteLine("Pred spustením tohoto nástroja ukončite všetky aplikácie a nekopírujte po sieti žiadne súbory.");
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("Nástroj môžete ukončiť kliknutím na krížik v pravom hornom rohu.");
            Console.WriteLine();
            Console.WriteLine("Nástroj spustíte stlačením ľubovoľnej klávesy ...");
            Console.WriteLine();
            // Nothing in the registry is touched until a key is pressed. Passing true intercepts
            // the key so it is not echoed. Closing the window here exits without changes.
            Console.ReadKey(true);
            // RegistryView.Default selects the view that matches the process bitness. Both using
            // blocks release the handles even if a later step throws.
            using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                // Passing true opens the key for writing, which SetValue needs. This call sits
                // outside the per-value try blocks, so an exception raised while opening leaves
                // Main.
                using (RegistryKey cache = lm.OpenSubKey(BaseRegistryPath, true))
                {
                    // OpenSubKey returns null when the key does not exist. In that case nothing is
                    // read or written and only the red message in the else branch is shown.
                    if (cache != null)
                    {
                        Console.WriteLine($@"Číta sa hodnota kľúča ""{FileInfoCacheLifetime}"".");
                        try
                        {
                            var fileInfoCacheLifetime = cache.GetValue(FileInfoCacheLifetime);
                            // The null test runs first, so a missing value is never unboxed. A
                            // missing value or any nonzero DWORD is reported in dark yellow as an
                            // old value, while an existing 0 is reported in cyan. A value stored
                            // as a string or another non-int type makes the cast throw
                            // InvalidCastException, which lands in the red read-failure path.
                            if (fileInfoCacheLifetime == null || ((int)fileInfoCacheLifetime) != 0)
                            {
                                Console.ForegroundColor = ConsoleColor.DarkYellow;
                                // For a missing value, the ?? operator prints the Slovak word for
                                // none instead of an empty field.
                                Console.WriteLine($@"Stará hodnota kľúča ""{FileInfoCacheLifetime}""={fileInfoCacheLifetime ?? "Žiadna"}.");
                            }
                            else
                            {
                                Console.ForegroundColor = ConsoleColor.Cyan;
                                Console.WriteLine($@"Hodnota kľúča je rovnaká ""{FileInfoCacheLifetime}""={fileInfoCacheLifetime}.");
                            }
                        }
                        catch (Exception exc)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine($@"Hodnotu kľúča ""{FileInfoCacheLifetime}"" sa nepodarilo prečítať.");
                            // The whole exception, including its type and stack trace, goes under
                            // a header line.
                            Console.WriteLine($@"Chyba:{Environment.NewLine}{exc}");
                        }
                        finally
                        {
                            // The colour is reset whether the read succeeds or fails, so the next
                            // plain message prints in white.
                            Console.ForegroundColor = ConsoleColor.White;
                        }
                        // The write happens even when the read showed 0 or failed, so every run
                        // ends with the value rewritten as REG_DWORD 0 when SetValue succeeds.
                        Console.WriteLine($@"Zapisuje sa hodnota kľúča ""{FileInfoCacheLifetime}""=dword:00000000.");
                        try
                        {
                            // Green is set before SetValue, so the success line prints green. If
                            // SetValue throws, the catch switches to red before the error text is
                            // printed.
                            Console.ForegroundColor = ConsoleColor.Green;
                            // Passing RegistryValueKind.DWord stores a 32-bit integer. This also
                            // replaces an existing value of another kind, so a string value that
                            // failed the read above becomes DWORD 0.
                            cache.SetValue(FileInfoCacheLifetime, 0, RegistryValueKind.DWord);
                            Console.WriteLine($@"Hodnota kľúča ""{FileInfoCacheLifetime}""=dword:00000000 bola úspešne zapísaná.");
                        }
                        catch (Exception exc)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine($@"Hodnotu kľúča ""{FileInfoCacheLifetime}"" sa nepodarilo zapísať.");
                            Console.WriteLine($@"Chyba:{Environment.NewLine}{exc}");
                        }
                        finally
                        {
                            Console.ForegroundColor = ConsoleColor.White;
                        }

                        // FileNotFoundCacheLifetime goes through the same read-report-write
                        // sequence as the first value, with the same colours and error handling.
                        Console.WriteLine($@"Číta sa hodnota kľúča ""{FileNotFoundCacheLifetime}"".");
                        try
                        {
                            var fileNotFoundCacheLifetime = cache.GetValue(FileNotFoundCacheLifetime);
                            if (fileNotFoundCacheLifetime == null || ((int)fileNotFoundCacheLifetime) != 0)
                            {
                                Console.ForegroundColor = ConsoleColor.DarkYellow;
                                Console.WriteLine($@"Stará hodnota kľúča ""{FileNotFoundCacheLifetime}""={fileNotFoundCacheLifetime ?? "Žiadna"}.");
                            }
                            else
                            {
                                Console.ForegroundColor = ConsoleColor.Cyan;
                                Console.WriteLine($@"Hodnota kľúča je rovnaká ""{FileNotFoundCacheLifetime}""={fileNotFoundCacheLifetime}.");
                            }
                        }
                        catch (Exception exc)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine($@"Hodnotu kľúča ""{FileNotFoundCacheLifetime}"" sa nepodarilo prečítať.");
                            Console.WriteLine($@"Chyba:{Environment.NewLine}{exc}");
                        }
                        finally
                        {
                            Console.ForegroundColor = ConsoleColor.White;
                        }
                        Console.WriteLine($@"Zapisuje sa hodnota kľúča ""{FileNotFoundCacheLifetime}""=dword:00000000.");
                        try
                        {
                            Console.ForegroundColor = ConsoleColor.Green;
                            cache.SetValue(FileNotFoundCacheLifetime, 0, RegistryValueKind.DWord);
                            Console.WriteLine($@"Hodnota kľúča ""{FileNotFoundCacheLifetime}""=dword:00000000 bola úspešne zapísaná.");
                        }
                        catch (Exception exc)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine($@"Hodnotu kľúča ""{FileNotFoundCacheLifetime}"" sa nepodarilo zapísať.");
                            Console.WriteLine($@"Chyba:{Environment.NewLine}{exc}");
                        }
                        finally
                        {
                            Console.ForegroundColor = ConsoleColor.White;
                        }

                        // DirectoryCacheLifetime is handled last, in the same way. A failure on
                        // either earlier value does not stop this one.
                        Console.WriteLine($@"Číta sa hodnota kľúča ""{DirectoryCacheLifetime}"".");
                        try
                        {
                            var directoryCacheLifetime = cache.GetValue(DirectoryCacheLifetime);
                            if (directoryCacheLifetime == null || ((int)directoryCacheLifetime) != 0)
                            {
                                Console.ForegroundColor = ConsoleColor.DarkYellow;
                                Console.WriteLine($@"Stará hodnota kľúča ""{DirectoryCacheLifetime}""={directoryCacheLifetime ?? "Žiadna"}.");
                            }
                            else
                            {
                                Console.ForegroundColor = ConsoleColor.Cyan;
                                Console.WriteLine($@"Hodnota kľúča je rovnaká ""{DirectoryCacheLifetime}""={directoryCacheLifetime}.");
                            }
                        }
                        catch (Exception exc)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine($@"Hodnotu kľúča ""{DirectoryCacheLifetime}"" sa nepodarilo prečítať.");
                            Console.WriteLine($@"Chyba:{Environment.NewLine}{exc}");
                        }
                        finally
                        {
                            Console.ForegroundColor = ConsoleColor.White;
                        }
                        // As with the other two values, zero is written regardless of what the
                        // read reported.
                        Console.WriteLine($@"Zapisuje sa hodnota kľúča ""{DirectoryCacheLifetime}""=dword:00000000.");
                        try
                        {
                            Console.ForegroundColor = ConsoleColor.Green;
                            cache.SetValue(DirectoryCacheLifetime, 0, RegistryValueKind.DWord);
                            Console.WriteLine($@"Hodnota kľúča ""{DirectoryCacheLifetime}""=dword:00000000 bola úspešne zapísaná.");
                        }
                        catch (Exception exc)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine($@"Hodnotu kľúča ""{DirectoryCacheLifetime}"" sa nepodarilo zapísať.");
                            Console.WriteLine($@"Chyba:{Environment.NewLine}{exc}");
                        }
                        finally
                        {
                            Console.ForegroundColor = ConsoleColor.White;
                        }
                    }
                    else
                    {
                        // This branch is reached only when the Parameters key itself is absent.
                        // The colour is reset inline here because there is no try/finally around
                        // it.
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("V registroch sa nenašla požadovaná položka.");
                        Console.ForegroundColor = ConsoleColor.White;
                    }
                }
            }
            // "Done" is printed both after the three values and after the missing-key message, so
            // it does not mean every write succeeded.
            Console.WriteLine("Hotovo.");
            Console.WriteLine("Pre skončenie stlačte ľubovoľnú klávesu ...");
            // Unlike the first ReadKey, this one echoes the key. It keeps the window open so the
            // log can be read before the process exits.
            Console.ReadKey();
        }
    }
}
