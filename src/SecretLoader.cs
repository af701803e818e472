/*
 * Reads KEY=VALUE lines from a file in StreamingAssets into a static dictionary once, before the
 * first scene loads, and serves them through Get. Because loading precedes every scene object's
 * Awake, callers there see the values. Get returns null for unknown keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class SecretLoader : MonoBehaviour
{
    private static readonly Dictionary<string, string> vars
        = new Dictionary<string, string>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void LoadEnv()
    {
        var path = Path.Combine(Application.streamingAssetsPath, "yektobtahc.env");
        // A missing file leaves the dictionary empty, so every Get returns null.
        if (!File.Exists(path))
        {
            Debug.LogWarning(".env not found at " + path);
            return;
        }

        foreach (var line in File.ReadAllLines(path))
        {
            // Blank lines and lines starting with # are skipped.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
            // The split is at the first '=', so "a=b=c" gives key "a" and value "b=c"; lines
            // without '=' are skipped.
            var idx = line.IndexOf('=');
            if (idx < 0) continue;
            var key = line.Substring(0, idx).Trim();
            var value = line.Substring(idx + 1).Trim();
            // A repeated key keeps its last value.
            vars[key] = value;
        }
        Debug.Log($".env loaded with {vars.Count} entries");
    }

    public static string Get(string key) =>
        vars.TryGetValue(key, out var v) ? v : null;
}
