/*
 * Parses a UTF-16 registry export line by line into a RegeditTreeCore. A line starting with "["
 * opens a key, a line with "=" opens a named value, and any other non-empty line is appended to
 * the current value. Each value goes to TreeFilter before BuildTree receives its key's header
 * line. So a key is built only after all its values are filtered. IsStop is checked before each
 * line to end early, and after the loop the last pending value and key are flushed the same way.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Utility;
using DORREVEX.DF.Domain;

namespace DORREVEX.DF.RegistryService
{
    public class RegeditRead
    {
        private readonly char[] _Spacechar = { '\"' };

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string SpaceString(string value)
        {
            // Removes every leading and trailing quote, so "Path" becomes Path, while
            // dword:00000001 is left unchanged.
            return value.TrimStart(_Spacechar).TrimEnd(_Spacechar);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ReadRegeditFile(string filePath, RegeditTreeCore treeLogic)
        {
            using (var fsRead = new StreamReader(filePath, Encoding.Unicode))
            {
                var sbContent = new StringBuilder();

                var firstName = string.Empty;
                var endName = string.Empty;
                string line;

                while (!fsRead.EndOfStream)
                {
                    if (treeLogic.IsStop)
                        break;

                    line = fsRead.ReadLine();

                    try
                    {
                        if (!string.IsNullOrEmpty(line))
                        {
                            if (line.StartsWith("["))
                            {
                                // A previous key exists, so its pending value is filtered first
                                // and then the key is built with the bracketed header line as
                                // read.
                                if (!string.IsNullOrEmpty(firstName))
                                {
                                    if (!string.IsNullOrEmpty(endName))
                                    {
                                        treeLogic.TreeFilter(endName, sbContent.ToString());
                                        sbContent.Clear();
                                    }

                                    treeLogic.BuildTree(firstName);
                                }

                                firstName = line;
                                // Cleared so the value just flushed is not sent again under the
                                // new key.
                                endName = string.Empty;
                                continue;
                            }


                            if (line.Contains("="))
                            {
                                if (!string.IsNullOrEmpty(endName))
                                    treeLogic.TreeFilter(endName, sbContent.ToString());
                                // Also discards any text gathered before the first value, such as
                                // a header line with no "=".
                                sbContent.Clear();

                                // The value splits at the first "=" only, so "Name"="a=b" gives
                                // name Name and value a=b.
                                endName = SpaceString(line.Split('=')[0]);
                                sbContent.Append(SpaceString(line.Split(new[] { '=' }, 2)[1]));
                                continue;
                            }

                            // Continuation lines are appended with no separator and without
                            // trimming.
                            sbContent.Append(line);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing line is logged and skipped; the parser's state carries on to
                        // the next line.
                        LogHelper.Error("Regedit Export", ex);
                    }
                }

                // Flushes the last key, which no following "[" line would trigger.
                if (!string.IsNullOrEmpty(firstName))
                {
                    if (!string.IsNullOrEmpty(endName))
                    {
                        treeLogic.TreeFilter(endName, sbContent.ToString());
                        sbContent.Clear(); 
                    }
                    treeLogic.BuildTree(firstName);
                }
            }
        }
    }
}
