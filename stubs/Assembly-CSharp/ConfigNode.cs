// Stand-in for the game's ConfigNode: parses the game's cfg text (`key = value` lines, named
// `{ }` blocks, nested, `//` comments) into nodes of values and child nodes.
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class ConfigNode
{
    public string name;
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "") { this.name = name; }

    /// <summary>
    /// The file's top-level values and blocks under one root node; null for a missing file.
    /// </summary>
    public static ConfigNode Load(string path)
    {
        if (!File.Exists(path)) return null;
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(new ConfigNode("root"));
        string pending = "";
        foreach (string raw in File.ReadAllLines(path))
        {
            int c = raw.IndexOf("//");
            string line = c >= 0 ? raw.Substring(0, c) : raw;
            while (line.Length > 0)
            {
                int b = line.IndexOfAny(new[] { '{', '}' });
                string text = (b >= 0 ? line.Substring(0, b) : line).Trim();
                int eq = text.IndexOf('=');
                if (eq >= 0) open.Peek().values.Add(new KeyValuePair<string, string>(text.Substring(0, eq).Trim(), text.Substring(eq + 1).Trim()));
                else if (text.Length > 0) pending = text;
                if (b < 0) break;
                if (line[b] == '{')
                {
                    ConfigNode n = new ConfigNode(pending);
                    open.Peek().nodes.Add(n);
                    open.Push(n);
                }
                else if (open.Count > 1) open.Pop();
                pending = "";
                line = line.Substring(b + 1);
            }
        }
        while (open.Count > 1) open.Pop();
        return open.Pop();
    }

    public bool HasValue(string key) => values.Any(v => v.Key == key);
    public string GetValue(string key) => values.Where(v => v.Key == key).Select(v => v.Value).FirstOrDefault();
    public string[] GetValues(string key) => values.Where(v => v.Key == key).Select(v => v.Value).ToArray();
    public ConfigNode GetNode(string nodeName) => nodes.FirstOrDefault(n => n.name == nodeName);
    public ConfigNode[] GetNodes(string nodeName) => nodes.Where(n => n.name == nodeName).ToArray();
}
