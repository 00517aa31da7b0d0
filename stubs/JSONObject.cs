// Small working replacement for the JSONObject library, which no registry serves:
// parses and prints JSON with only the members that CrossAdsManager calls.
using System.Collections.Generic;
using System.Globalization;
using System.Text;

public class JSONObject
{
    public enum Type { NULL, STRING, NUMBER, OBJECT, ARRAY, BOOL }

    public Type type = Type.NULL;
    public List<JSONObject> list = new List<JSONObject>();
    public List<string> keys = new List<string>();
    public string str;  // the text between the quotes as written
    public int n;
    public bool b;

    public JSONObject(Type t)
    {
        type = t;
    }

    // The depth and strictness settings are not kept: the whole text is parsed.
    public JSONObject(string str, int maxDepth, bool storeExcessLevels, bool strict)
    {
        int pos = 0;
        Parse(str, ref pos);
    }

    public JSONObject this[string name] { get { return GetField(name); } }

    public JSONObject GetField(string name)
    {
        int i = keys.IndexOf(name);
        return i < 0 ? null : list[i];
    }

    public void AddField(string name, int val)
    {
        keys.Add(name);
        list.Add(new JSONObject(Type.NUMBER) { n = val });
    }

    public void Clear()
    {
        type = Type.NULL;
        list.Clear();
        keys.Clear();
        str = null;
        n = 0;
    }

    void Parse(string text, ref int pos)
    {
        SkipSpace(text, ref pos);
        char c = text[pos];
        if (c == '{' || c == '[')
        {
            type = c == '{' ? Type.OBJECT : Type.ARRAY;
            char end = c == '{' ? '}' : ']';
            pos++;
            SkipSpace(text, ref pos);
            while (text[pos] != end)
            {
                if (type == Type.OBJECT)
                {
                    keys.Add(ReadString(text, ref pos));
                    SkipSpace(text, ref pos);
                    pos++;  // ':'
                }
                JSONObject child = new JSONObject(Type.NULL);
                child.Parse(text, ref pos);
                list.Add(child);
                SkipSpace(text, ref pos);
                if (text[pos] == ',')
                {
                    pos++;
                    SkipSpace(text, ref pos);
                }
            }
            pos++;
        }
        else if (c == '"')
        {
            type = Type.STRING;
            str = ReadString(text, ref pos);
        }
        else if (c == 't' || c == 'f')
        {
            type = Type.BOOL;
            b = c == 't';
            pos += b ? 4 : 5;
        }
        else if (c == 'n')
        {
            pos += 4;
        }
        else
        {
            int start = pos;
            while (pos < text.Length && "+-0123456789.eE".IndexOf(text[pos]) >= 0)
                pos++;
            type = Type.NUMBER;
            // n is an int here, so the value parsed as a double is truncated toward zero: 1.9
            // gives 1 and -1.9 gives -1. The JSONObject library keeps the fraction in a float.
            n = (int)double.Parse(text.Substring(start, pos - start), CultureInfo.InvariantCulture);
        }
    }

    static void SkipSpace(string text, ref int pos)
    {
        while (char.IsWhiteSpace(text[pos]))
            pos++;
    }

    static string ReadString(string text, ref int pos)
    {
        int start = ++pos;
        while (text[pos] != '"')
            pos += text[pos] == '\\' ? 2 : 1;
        return text.Substring(start, pos++ - start);
    }

    public string Print(bool pretty)
    {
        StringBuilder sb = new StringBuilder();
        Print(sb, pretty, "");
        return sb.ToString();
    }

    void Print(StringBuilder sb, bool pretty, string indent)
    {
        if (type == Type.STRING)
            sb.Append('"').Append(str).Append('"');
        else if (type == Type.NUMBER)
            sb.Append(n);
        else if (type == Type.BOOL)
            sb.Append(b ? "true" : "false");
        else if (type == Type.NULL)
            sb.Append("null");
        else
        {
            string inner = pretty ? indent + "\t" : "";
            sb.Append(type == Type.OBJECT ? '{' : '[');
            for (int i = 0; i < list.Count; i++)
            {
                sb.Append(i > 0 ? "," : "").Append(pretty ? "\n" + inner : "");
                if (type == Type.OBJECT)
                    sb.Append('"').Append(keys[i]).Append(pretty ? "\": " : "\":");
                list[i].Print(sb, pretty, inner);
            }
            sb.Append(pretty && list.Count > 0 ? "\n" + indent : "");
            sb.Append(type == Type.OBJECT ? '}' : ']');
        }
    }
}
