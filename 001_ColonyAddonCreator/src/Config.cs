/*
 * Holds cfg text as a tree of CfgNode blocks and converts between the two forms. Cfg.Parse reads
 * the text line by line with a stack of open blocks, adding pairs to the block on top and pushing
 * a child at each '{'. Write and WriteNode walk the tree back out depth first, and Clean keeps
 * values from breaking the format when the file is read again. CfgNode's getters read the first
 * matching key and fall back to a default when the key is missing or its value does not parse.
 */
namespace ColonyAddonCreator
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;

    /// <summary>One block of a KSP cfg file.  A block holds an ordered list
    /// of key=value pairs and may contain any number of named subblocks.</summary>
    public class CfgNode
    {
        public string Name;
        /// <summary>
        /// Kept as a list rather than a dictionary, so repeated keys and their order survive a
        /// parse and a write.
        /// </summary>
        public readonly List<KeyValuePair<string, string>> Values = new List<KeyValuePair<string, string>>();
        public readonly List<CfgNode> Nodes = new List<CfgNode>();

        public CfgNode(string name) { Name = name; }

        /// <summary>
        /// Returns the first value whose key matches exactly, case included, or null when none
        /// does; later duplicates are only reachable through GetAll.
        /// </summary>
        public string Get(string key)
        {
            foreach (KeyValuePair<string, string> v in Values)
                if (string.Equals(v.Key, key, StringComparison.Ordinal)) return v.Value;
            return null;
        }

        /// <summary>Every value with this key - a block can have several
        /// script lines, requirements, tag entries and so on.</summary>
        public List<string> GetAll(string key)
        {
            List<string> found = new List<string>();
            foreach (KeyValuePair<string, string> v in Values)
                if (string.Equals(v.Key, key, StringComparison.Ordinal)) found.Add(v.Value);
            return found;
        }

        public string Get(string key, string fallback) { string v = Get(key); return v == null ? fallback : v; }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" always reads as one and a half; a missing
        /// key, or text such as "1,5" that does not parse, gives the fallback.
        /// </summary>
        public double GetDouble(string key, double fallback)
        {
            double d;
            string v = Get(key);
            return v != null && double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : fallback;
        }

        public int GetInt(string key, int fallback)
        {
            int i;
            string v = Get(key);
            return v != null && int.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : fallback;
        }

        /// <summary>
        /// Only a missing key gives the fallback: any present value other than true, 1 or yes (case
        /// and spaces ignored) is false, so "on" reads as false even when the fallback is true.
        /// </summary>
        public bool GetBool(string key, bool fallback)
        {
            string v = Get(key);
            if (v == null) return fallback;
            v = v.Trim().ToLowerInvariant();
            return v == "true" || v == "1" || v == "yes";
        }

        /// <summary>Appends a value, keeping insertion order on write.</summary>
        public CfgNode Add(string key, string value) { Values.Add(new KeyValuePair<string, string>(key, value)); return this; }

        public CfgNode AddIf(bool condition, string key, string value) { if (condition) Add(key, value); return this; }

        /// <summary>
        /// Returns the new child rather than this node, so further chained Add calls fill the
        /// child.
        /// </summary>
        public CfgNode AddNode(string name) { CfgNode node = new CfgNode(name); Nodes.Add(node); return node; }

        public IEnumerable<CfgNode> NodesNamed(string name)
        {
            foreach (CfgNode node in Nodes) if (node.Name == name) yield return node;
        }
    }

    /// <summary>Reads and writes files in KSP's cfg format.  Parsing
    /// understands nested braces, repeated keys, comments and values on the
    /// same line as a brace.</summary>
    public static class Cfg
    {
        /// <summary>Parses cfg text into a tree whose root is a node named "root"
        /// holding the top-level blocks.</summary>
        public static CfgNode Parse(string text)
        {
            CfgNode root = new CfgNode("root");
            Stack<CfgNode> stack = new Stack<CfgNode>();
            // The root stays at the bottom of the stack and '}' never pops it, so stray closing
            // braces are ignored instead of emptying the stack.
            stack.Push(root);
            string pending = null;          // block name waiting for its '{'
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            foreach (string raw in lines)
            {
                string line = raw;
                // Everything after '//' is dropped, even inside a value, which is why Clean
                // removes '//' before writing.
                int comment = line.IndexOf("//", StringComparison.Ordinal);
                if (comment >= 0) line = line.Substring(0, comment);
                line = line.Trim();
                // One line may hold several tokens, as in "PART { name = a }"; each pass consumes
                // one token and leaves the rest for the next pass.
                while (line.Length > 0)
                {
                    if (line.StartsWith("{"))
                    {
                        CfgNode child = new CfgNode(pending ?? "");
                        stack.Peek().Nodes.Add(child);
                        stack.Push(child);
                        pending = null;
                        line = line.Substring(1).Trim();
                    }
                    else if (line.StartsWith("}"))
                    {
                        if (stack.Count > 1) stack.Pop();
                        pending = null;
                        line = line.Substring(1).Trim();
                    }
                    else
                    {
                        int brace = line.IndexOfAny(new char[] { '{', '}' });
                        int equals = line.IndexOf('=');
                        if (equals >= 0 && (brace < 0 || equals < brace))
                        {
                            string key = line.Substring(0, equals).Trim();
                            string value = line.Substring(equals + 1);
                            // '{' on the same line as a value ends the value.
                            string clean = brace >= 0 ? value.Substring(0, brace - equals - 1) : value;
                            stack.Peek().Add(key, clean.Trim());
                            pending = null;
                            line = brace >= 0 ? line.Substring(brace).Trim() : "";
                        }
                        else
                        {
                            string name = brace >= 0 ? line.Substring(0, brace).Trim() : line;
                            // A bare name with no brace stays pending until a '{' arrives,
                            // possibly on a later line; a key=value pair in between clears it.
                            if (name.Length > 0) pending = name;
                            line = brace >= 0 ? line.Substring(brace).Trim() : "";
                        }
                    }
                }
            }
            return root;
        }

        public static CfgNode ParseFile(string path)
        {
            return Parse(File.ReadAllText(path, Encoding.UTF8));
        }

        /// <summary>Serialises a sequence of top-level blocks, tab-indented
        /// like KSP's own files.</summary>
        public static string Write(IEnumerable<CfgNode> nodes, string header)
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(header))
            {
                // Each header line becomes a comment, so Parse skips it when the file is read
                // back.
                foreach (string line in header.Replace("\r\n", "\n").Split('\n')) sb.Append("// ").Append(line).Append("\r\n");
                sb.Append("\r\n");
            }
            bool first = true;
            foreach (CfgNode node in nodes)
            {
                if (!first) sb.Append("\r\n");
                first = false;
                WriteNode(sb, node, 0);
            }
            return sb.ToString();
        }

        private static void WriteNode(StringBuilder sb, CfgNode n, int depth)
        {
            string indent = new string('\t', depth);
            // Values are written before child blocks, so a reread keeps the order of the keys and
            // the order of the subblocks, but not how they were interleaved.
            sb.Append(indent).Append(n.Name).Append("\r\n").Append(indent).Append("{\r\n");
            foreach (KeyValuePair<string, string> v in n.Values)
                sb.Append(indent).Append('\t').Append(v.Key).Append(" = ").Append(Clean(v.Value)).Append("\r\n");
            foreach (CfgNode c in n.Nodes) WriteNode(sb, c, depth + 1);
            sb.Append(indent).Append("}\r\n");
        }

        /// <summary>{ and } are block markers, so they must never appear
        /// inside a value; '//' would start a comment when read back.</summary>
        public static string Clean(string v)
        {
            if (v == null) return "";
            v = v.Replace("\r", " ").Replace("\n", " ").Replace("{", "(").Replace("}", ")");
            while (v.Contains("//")) v = v.Replace("//", "/");
            return v.Trim();
        }

        /// <summary>
        /// Gives up to four decimals with trailing zeros dropped, in the invariant culture: 2.50
        /// gives "2.5", 3 gives "3" and 1.23456 gives "1.2346".
        /// </summary>
        public static string Num(double d) { return d.ToString("0.####", CultureInfo.InvariantCulture); }
    }
}
