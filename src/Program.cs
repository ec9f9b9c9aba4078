/*
 * Asks on the console for a folder, over and over. For each .mdp file directly in that folder, it
 * reads the file as text and collects the layer names that appear before the closing Layers tag
 * and either start with 20 or contain a calendar emoji. It then copies the file into an output
 * subfolder once per such name. Each name is cut down to ASCII, stripped of whitespace and
 * shortened by removeNonWhitelisted before it becomes the copy's file name, and a numbered variant
 * is used when that name is taken. Originals that gave at least one name are moved into a Scanned
 * Originals subfolder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

namespace MedibangSorter
{
    class Program
    {
        /// <summary>
        /// Runs until the process ends. Each pass handles one folder typed by the user, and the
        /// output folder's name is built from that input with Windows backslash separators.
        /// </summary>
        static void Main(string[] args)
        {
            while (true)
            {
                Console.WriteLine("-------------------------------");
                Console.WriteLine("Where are the files?");
                string sFilePath = Console.ReadLine();
                // Creating a directory that already exists does nothing, so the same folder can be
                // entered again on a later pass.
                Directory.CreateDirectory(sFilePath + "\\output");
                Directory.CreateDirectory(sFilePath + "\\Scanned Originals");

                // The list is taken once, before any copy or move, and holds only the top-level
                // files, so files inside the two subfolders are never processed.
                string[] files = Directory.GetFiles(sFilePath);

                for (int i=0; i!=files.Length; i++)
                {
                    if (isValidExtention(files[i],"mdp"))
                    {
                        Console.ForegroundColor = ConsoleColor.Gray;
                        Console.WriteLine("Trying " + files[i]);
                        Console.ForegroundColor = ConsoleColor.White;
                        // The zero-based index is passed as the progress count, so the first file
                        // shows 0 of the total. The total counts every file in the folder, not
                        // only .mdp files.
                        printStatusBar(files.Length, i);
                        List<string> lNames = getLayerNamesFromFile(files[i]);

                        for (int j = 0; j != lNames.Count; j++)
                        {
                            // The order matters. For a layer named 📅 2023-05-01 draft, removing
                            // non-ASCII gives " 2023-05-01 draft", removing spaces gives
                            // 2023-05-01draft, and the whitelist step cuts this to 2023-05-01.
                            lNames[j] = removeNonAscii(lNames[j]);
                            lNames[j] = removeAllSpaces(lNames[j]);
                            lNames[j] = removeNonWhitelisted(lNames[j]);

                            // Numbering for a clashing name starts at 1 and is reset for each
                            // layer name.
                            int failSafe = 1;

                            try
                            {
                                Console.WriteLine(files[i] + " -> " + sFilePath + "\\output\\" + lNames[j] + ".mdp");
                                // File.Copy is called without the overwrite flag, so it throws
                                // when the target already exists and control passes to the
                                // numbered fallback below.
                                System.IO.File.Copy(files[i], sFilePath + "\\output\\" + lNames[j] + ".mdp");
                        
                            }
                            catch (Exception ex)
                            {
                                // Probes for the first free number. If 2023-05-01 (1) .mdp exists,
                                // it tries 2023-05-01 (2) .mdp, and so on. The number is followed
                                // by a space before the extension.
                                while (true)
                                {
                                    if (!File.Exists(sFilePath + "\\output\\" + removeIllegalChars(lNames[j]) + " (" + failSafe + ") .mdp"))
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        failSafe++;
                                        continue;
                                    }
                                }
                                Console.WriteLine(files[i] + " -> " + sFilePath + "\\output\\" + lNames[j] + " (" + failSafe + ") .mdp");
                                System.IO.File.Copy(files[i], sFilePath + "\\output\\" + removeIllegalChars(lNames[j]) + " (" + failSafe + ") .mdp");
                            }
                        }
                        // Moves the original once, after the copies for all its date layers have been made.
                        // If the move fails, for example because the name is taken in Scanned Originals,
                        // the original stays where it is and the next file is tried.
                        if (lNames.Count > 0)
                        {
                            try
                            {
                                // The original keeps its file name inside Scanned Originals.
                                System.IO.File.Move(files[i], sFilePath + "\\Scanned Originals\\" + Path.GetFileName(files[i]));
                            }
                            catch (IOException ex)
                            {
                                Console.ForegroundColor = ConsoleColor.Red;
                                Console.WriteLine("Could not move " + files[i] + ": " + ex.Message);
                                Console.ForegroundColor = ConsoleColor.White;
                            }
                        }

                    }
                    else
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("Invalid file type " + files[i]);
                        Console.ForegroundColor = ConsoleColor.White;
                    }
                    
                }
            }
        }

        public static void printStatusBar(int iMaxValue, int iCurrentlyAt)
        {
            // The array has 100 bar cells plus one more slot, which is filled with a NUL
            // character.
            char[] loadBar = new char[100 + 1];

            for (int i = 0; i < 100; i++)
            {
                loadBar[i] = '-';
            }

            // The loop compares the float percentage on each pass, so fractions round up. Item 1
            // of 3 gives 33.3 percent and draws 34 hash marks.
            for (int i = 0; i < getProcentageOf(iCurrentlyAt, iMaxValue); i++)
            {
                loadBar[i] = '#';
            }

            loadBar[100] = '\0';
            Console.WriteLine(loadBar);
            Console.WriteLine("(" + iCurrentlyAt + "/" + iMaxValue + ")      ");

        }

        /// <summary>
        /// Truncates rather than deleting single characters. Each time it meets a character that is
        /// not a digit, hyphen or parenthesis, it cuts the string off at that point, scanning from
        /// the end. The result runs up to the earliest such character at position 1 or later.
        /// Position 0 is never checked and is always kept. An empty input comes back empty.
        /// </summary>
        public static string removeNonWhitelisted(string sInput)
        {
            string finalString = sInput;

            for (int i = sInput.Length - 1; i > 0; i--)
            {
                if (sInput[i] < '0' || sInput[i] > '9')
                {
                    if (sInput[i] != '-' && sInput[i] != '(' && sInput[i] != ')')
                    {
                        finalString = finalString.Remove(i);
                    }
                }
            }
            return finalString;
        }


        public static string removeAllSpaces(string s)
        {
            // \s matches tabs and line breaks as well as spaces.
            return (Regex.Replace(s, @"\s+", ""));
        }

        public static string removeIllegalChars(string fileName)
        {
            // Starts from the whole name and removes every character that the platform reports as
            // invalid in a file name, one character at a time.
            return System.IO.Path.GetInvalidFileNameChars().Aggregate(fileName, (current, c) => current.Replace(c.ToString(), string.Empty));
        }

        public static string removeNonAscii(string s)
        {
            // Emoji are stored as surrogate pairs whose code units both lie above U+007F, so they
            // are removed whole.
            return Regex.Replace(s, @"[^\u0000-\u007F]+", string.Empty);
        }

        public static float getProcentageOf(float iSmall, float iLarge)
        {
            // The result is a 0 to 100 scale when iSmall is at most iLarge, so 3 of 4 gives 75.
            return iSmall / iLarge * 100.0f;
        }

        static bool isValidExtention(string sPath, string sExtension)
        {
           // Compares the file's extension, case-insensitively.
           if (Path.GetExtension(sPath).ToLower() == "." + sExtension.ToLower())
            {
                return true;
            }
            return false;
        }

        static List<string> getLayerNamesFromFile(string sPath)
        {
            string content = System.IO.File.ReadAllText(sPath);
            // Only the part before the closing Layers tag is scanned. If the tag is missing, the
            // file gives no names and is skipped.
            int iIndex = content.IndexOf("</Layers>");
            if (iIndex < 0)
            {
                return new List<string>();
            }
            content = content.Substring(0,iIndex);
            List<string> lNames = new List<string>();
            while (true)
            {
                int iBeginning = content.IndexOf("name=");
                // A match at position 0 is treated the same as no match, which ends the scan.
                if (iBeginning > 0)
                {
                    // Skips the five characters of name= and the opening quote. A match at 10
                    // makes the name start at 16.
                    iBeginning = iBeginning + 6;
                    int iEnding = iBeginning;

                    while (content[iEnding] != '"')
                    {
                        iEnding++;
                    }
                    string sName = content.Substring(iBeginning, iEnding - iBeginning);
                    // Only names that start with 20 or contain one of three calendar emoji are
                    // kept. Other layers are passed over.
                    if (sName.StartsWith("20") ||
                        sName.Contains("📅") ||
                        sName.Contains("📆") ||
                        sName.Contains("🗓") )
                    {
                        lNames.Add(sName);
                    }
                
                    // Keeps the text from the closing quote onward, so the next search finds the
                    // following name= at a position above 0.
                    content = content.Substring(iEnding, content.Length - iEnding);
                }
                else
                {
                    break;
                }
                
            }
            return lNames;
        }
    }
}
