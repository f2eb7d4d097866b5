/*
 * Holds two lists of wildcard URL patterns, a blacklist and a whitelist, each pattern kept as its
 * text split at '*'. The WhiteList and BlackList properties convert between that form and
 * CRLF-separated text, and their setters reparse and replace a list under a lock on it.
 * LoadOrSetDefaults reads both lists from two text files in the directory given to the
 * constructor, or writes defaults there, and Save writes them back. The two matching methods walk
 * each pattern against a URL in list order and return the first matching pattern as text, or null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace SharpProxyService
{

    public class Config
    {
        private List<String[]> BLACKURL = new List<String[]>();
        private List<String[]> WHITEURL = new List<String[]>();

        /// <summary>
        /// The directory for the list files; file paths are built by appending "/name.txt".
        /// </summary>
        private string CWD;

        public Config(string _CWD)
        {
            this.CWD = _CWD;
        }

        public string WhiteList
        {
            get
            {
                StringBuilder TheBuilder = new StringBuilder();
                lock (WHITEURL)
                {
                    foreach (string[] LineArray in WHITEURL)
                    {
                        foreach (string WordFromTheLine in LineArray)
                        {
                            if (WordFromTheLine == "")
                            {
                                TheBuilder.Append("*");
                            }
                            else
                            {
                                TheBuilder.Append(WordFromTheLine);
                            }
                        }
                        TheBuilder.Append("\r\n");
                    }
                }
                return TheBuilder.ToString();
            }
            set
            {
                // Removing LF and then splitting at CR turns CRLF text into lines, and empty lines
                // are skipped, so the trailing CRLF the getter writes adds no pattern.
                string WorkStr = value.Replace("\n", "");

                string[] Lines = WorkStr.Split(Convert.ToChar("\r"));

                lock (WHITEURL)
                {
                    // Clearing and refilling inside the lock keeps a matcher, which takes the same
                    // lock, from seeing a half-filled list.
                    WHITEURL.Clear();
                    foreach (string x in Lines)
                    {
                        if (x.Length > 0)
                        {
                            WHITEURL.Add(x.Split(Convert.ToChar("*")));
                        }
                    }

                }

            }
        }

        public string BlackList
        {
            get
            {
                StringBuilder TheBuilder = new StringBuilder();
                lock (BLACKURL)
                {
                    foreach (string[] LineArray in BLACKURL)
                    {
                        foreach (string WordFromTheLine in LineArray)
                        {
                            if (WordFromTheLine == "")
                            {
                                TheBuilder.Append("*");
                            }
                            else
                            {
                                TheBuilder.Append(WordFromTheLine);
                            }
                        }
                        TheBuilder.Append("\r\n");
                    }
                }
                return TheBuilder.ToString();
            }
            set
            {
                string WorkStr = value.Replace("\n", "");

                string[] Lines = WorkStr.Split(Convert.ToChar("\r"));

                lock (BLACKURL)
                {
                    BLACKURL.Clear();
                    foreach (string x in Lines)
                    {
                        if (x.Length > 0)
                        {
                            BLACKURL.Add(x.Split(Convert.ToChar("*")));
                        }
                    }

                }

            }
        }

        public void LoadOrSetDefaults()
        {

            // The lists start empty, so if reading a file throws, the error is swallowed and both
            // lists stay empty.
            BLACKURL = new List<string[]>();
            WHITEURL = new List<string[]>();

            // Defaults are used unless both files exist, so if only one is present, Save rewrites
            // both files with the defaults.
            if ((File.Exists(CWD + "/black_url_list.txt")) && (File.Exists(CWD + "/white_url_list.txt")))
            {
                try
                {
                    BlackList = File.ReadAllText(CWD + "/black_url_list.txt");
                    WhiteList = File.ReadAllText(CWD + "/white_url_list.txt");
                }
                catch
                {
                }

            }
            else
            {
                BlackList = "*/ad/*\r\n*/ads/*\r\n*/adv/*\r\n*/ban/*\r\n*/bann/*\r\n*/banner/*\r\n*/banners/*\r\n*/rekl/*\r\n*/reklama/*\r\n*/reclama/*\r\n*/_banners/*\r\n*/dialbanners/*\r\n*/bannerz/*\r\n*/bnr/*\r\n*/bn/*\r\n*/adrot/*\r\n*/promo1/*\r\n*/bb/*\r\n*/begun/*\r\n";
                WhiteList = "";
                Save();
            }


        }

        /// <summary>
        /// Write errors are swallowed, so a failed save leaves the files as they were with no sign
        /// to the caller.
        /// </summary>
        public void Save()
        {
            try
            {
                File.WriteAllText(CWD + "/black_url_list.txt", BlackList);
                File.WriteAllText(CWD + "/white_url_list.txt", WhiteList);
            }
            catch
            {
            }

        }

        public string WhatLineIsMatchBlackList(string StringToCheck)
        {

            int z;
            string Working;
            bool ok;
            int pos;
            bool LookForPattern;
            int nextstringpos;

            // Read under the lock that the BlackList setter takes.
            lock (BLACKURL)
            foreach (string[] Line in BLACKURL)
            {
                // z is the last index, so the loop below covers every element of the line.
                z = Line.GetUpperBound(0);

                Working = StringToCheck;

                ok = true;
                LookForPattern = true;

                for (pos = 0; pos < z + 1; pos++)
                {
                    if (Line[pos] == "")
                    {
                        LookForPattern = false;
                    }
                    else
                    {

                        if (!(LookForPattern))
                        {
                            nextstringpos = Working.IndexOf(Line[pos]);
                            if (nextstringpos >= 0)
                            {
                                // Cutting past the earliest occurrence makes later pieces match
                                // only after this one, in pattern order.
                                Working = Working.Substring(nextstringpos + Line[pos].Length);
                            }
                            else
                            {
                                ok = false;
                                break;
                            }
                        }
                        else
                        {

                            // Before any star is seen, a piece must sit exactly at the current
                            // start of the remaining text.
                            if (Working.StartsWith(Line[pos]))
                            {
                                Working = Working.Substring(Line[pos].Length);
                            }
                            else
                            {
                                ok = false;
                                break;
                            }

                        }

                    }

                }

                // The first pattern in list order that matches wins, returned as text rebuilt the
                // same way as the getter.
                if (ok)
                {

                    string RetvalMatched = "";

                    foreach (string s in Line)
                    {
                        if (s == "")
                        {
                            RetvalMatched = RetvalMatched + "*";
                        }
                        else
                        {
                            RetvalMatched = RetvalMatched + s;
                        }
                    }

                    return RetvalMatched;
                }

            }

            // Returned when no line matches, including when the list is empty.
            return null;

        }

        /// <summary>
        /// The same matching walk as WhatLineIsMatchBlackList, run over the whitelist under its own
        /// lock.
        /// </summary>
        public string WhatLineIsMatchWhiteList(string StringToCheck)
        {

            int z;
            string Working;
            bool ok;
            int pos;
            bool LookForPattern;
            int nextstringpos;

            lock (WHITEURL)
            foreach (string[] Line in WHITEURL)
            {
                // z is the last index, so every element of the line is visited.
                z = Line.GetUpperBound(0);

                Working = StringToCheck;

                ok = true;
                LookForPattern = true;

                for (pos = 0; pos < z + 1; pos++)
                {
                    if (Line[pos] == "")
                    {
                        LookForPattern = false;
                    }
                    else
                    {

                        if (!(LookForPattern))
                        {
                            nextstringpos = Working.IndexOf(Line[pos]);
                            if (nextstringpos >= 0)
                            {
                                // The remaining text is cut past this piece, so later pieces have
                                // to follow it in order.
                                Working = Working.Substring(nextstringpos + Line[pos].Length);
                            }
                            else
                            {
                                ok = false;
                                break;
                            }
                        }
                        else
                        {

                            if (Working.StartsWith(Line[pos]))
                            {
                                Working = Working.Substring(Line[pos].Length);
                            }
                            else
                            {
                                ok = false;
                                break;
                            }

                        }

                    }

                }

                // A whitelist hit is returned as pattern text and stops the caller before the
                // blacklist is checked.
                if (ok)
                {

                    string RetvalMatched = "";

                    foreach (string s in Line)
                    {
                        if (s == "")
                        {
                            RetvalMatched = RetvalMatched + "*";
                        }
                        else
                        {
                            RetvalMatched = RetvalMatched + s;
                        }
                    }

                    return RetvalMatched;
                }

            }

            // With no whitelist match the caller goes on to the blacklist.
            return null;

        }
    }
}
