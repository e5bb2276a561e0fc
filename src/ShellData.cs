/*
 * Keeps a string key-value store, saved as key|value lines in ShellData.txt under the document
 * path. Load must run first: it sets the file path and replaces the dictionary with the file's
 * contents. Every setter that changes a value rewrites the whole file straight away. Integers are
 * stored as their decimal text.
 */
using System.Collections.Generic;
using System.Text;
using System.IO;

using Debug = UnityEngine.Debug;
using System;

namespace Shell
{
    public class ShellData
    {
        public ShellData()
        {

        }
        static string _file = string.Empty;
        static StringBuilder _sb = new StringBuilder();
        static Dictionary<string, string> _dic = new Dictionary<string, string>();
        public static void Load()
        {
            _file = FileMgr.GetDocumentPath() + "/ShellData.txt";
            // The dictionary is reset before the existence check, so a missing file leaves an
            // empty store.
            _dic = new Dictionary<string, string>();

            if (!File.Exists(_file))
            {
                return;
            }
            string[] lines = FileMgr.ReadAllLines(_file);
            for (int i = 0, imax = lines.Length; i < imax; ++i)
            {
                string line = lines[i];
                string[] arr = line.Split(new string[] { "|" }, StringSplitOptions.None);
                // A line must split into exactly two parts. A line with no "|", with two of them
                // such as "a|b|c", or an empty line is logged and skipped.
                if (arr.Length == 2)
                {
                    string key = arr[0];
                    string txt = arr[1];
                    // A key repeated in the file keeps its last value.
                    _dic[key] = txt;
                }
                else
                {
                    Debug.LogWarning(line + " error");
                }
            }
        }


        public static void Save()
        {
            // The shared builder is cleared and refilled, so each save writes the full current set
            // in dictionary order.
            _sb.Length = 0;
            foreach(KeyValuePair<string, string> kvp in _dic)
            {
               _sb.AppendLine(kvp.Key + "|" + kvp.Value);
            }

            FileMgr.SaveToFile(_file, _sb.ToString());
        }

        public static void SetInt(string name, int v)
        {
            // For example, 42 becomes "42". If the stored text is already equal, no save happens.
            string vs = string.Empty + v;
            string exist;
            if (_dic.TryGetValue(name,out exist))
            {
                if (exist != vs)
                {
                    _dic[name] = vs;
                    Save();
                }
            }
            else
            {
                _dic.Add(name, vs);
                Save();
            }
        }

        public static int GetInt(string name, int def = 0)
        {
            string exist;
            if (_dic.TryGetValue(name, out exist))
            {
                int result= 0;
                // A stored value that cannot be parsed returns def.
                return int.TryParse(exist, out result) ? result : def;
            }
            else
            {
                return def;
            }
        }

        public static void SetStr(string name, string val)
        {
            string exist;
            if (_dic.TryGetValue(name, out exist))
            {
                // Only a new key or a changed value triggers a write, so repeated equal sets leave
                // the file untouched.
                if (exist != val)
                {
                    _dic[name] = val;
                    Save();
                }
            }
            else
            {
                _dic.Add(name, val);
                Save();
            }
        }

        public static string GetStr(string name, string def = "")
        {
            string exist;
            if (_dic.TryGetValue(name, out exist))
            {
                return exist;
            }
            else
            {
                return def;
            }
        }
    }
}
