// Stand-in for Easy Save 3 (ES3), the game's save library: keys saved for real to a save file in
// Application.persistentDataPath (one "key<TAB>type<TAB>value" line per key).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public static class ES3
{
    private static readonly object Gate = new object();

    private static string PathOf(string filePath) =>
        System.IO.Path.IsPathRooted(filePath) ? filePath : System.IO.Path.Combine(Application.persistentDataPath, filePath);

    private static Dictionary<string, string> Read(string filePath)
    {
        var keys = new Dictionary<string, string>();
        string path = PathOf(filePath);
        if (!File.Exists(path)) return keys;
        foreach (var line in File.ReadAllLines(path))
        {
            int tab = line.IndexOf('\t');
            if (tab > 0) keys[line.Substring(0, tab)] = line.Substring(tab + 1);
        }
        return keys;
    }

    private static void Write(string filePath, Dictionary<string, string> keys)
    {
        string path = PathOf(filePath);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, keys.Select(k => k.Key + "\t" + k.Value));
    }

    private static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);

    private static float P(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static string Encode(object value) => value switch
    {
        Vector3 v => $"{F(v.x)},{F(v.y)},{F(v.z)}",
        Quaternion q => $"{F(q.x)},{F(q.y)},{F(q.z)},{F(q.w)}",
        float f => F(f),
        IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? "",
    };

    /// <summary>
    /// Only Vector3, Quaternion, string and types that Convert.ChangeType can convert are read back
    /// here, and the type name stored with the value is skipped, whereas Easy Save 3 also loads
    /// arrays, lists, dictionaries and serializable classes.
    /// </summary>
    private static T Decode<T>(string text)
    {
        object value;
        var parts = text.Split(',');
        if (typeof(T) == typeof(Vector3)) value = new Vector3(P(parts[0]), P(parts[1]), P(parts[2]));
        else if (typeof(T) == typeof(Quaternion)) value = new Quaternion(P(parts[0]), P(parts[1]), P(parts[2]), P(parts[3]));
        else if (typeof(T) == typeof(string)) value = text;
        else value = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        return (T)value;
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        lock (Gate)
        {
            var keys = Read(filePath);
            keys[key] = typeof(T).Name + "\t" + Encode(value);
            Write(filePath, keys);
        }
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        lock (Gate)
        {
            if (!Read(filePath).TryGetValue(key, out var stored)) return defaultValue;
            return Decode<T>(stored.Substring(stored.IndexOf('\t') + 1));
        }
    }

    public static T Load<T>(string key, string filePath)
    {
        lock (Gate)
        {
            if (!Read(filePath).TryGetValue(key, out var stored)) throw new KeyNotFoundException($"Key \"{key}\" was not found in {filePath}");
            return Decode<T>(stored.Substring(stored.IndexOf('\t') + 1));
        }
    }

    public static bool KeyExists(string key, string filePath)
    {
        lock (Gate) return Read(filePath).ContainsKey(key);
    }

    public static void DeleteKey(string key, string filePath)
    {
        lock (Gate)
        {
            var keys = Read(filePath);
            if (keys.Remove(key)) Write(filePath, keys);
        }
    }
}
