/*
 * Reads key=value lines from a streaming-assets file into a dictionary and serves them as strings,
 * typed values or context variables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SimuZen.Services;
using UnityEngine;

namespace SimuZen.Configuration
{
    public interface IConfiguration
    {
        string GetValue(string key);
        bool TryGetValue<T>(string key, out T value);
    }

    public class FileConfiguration : IConfiguration, IExerciseConfiguration, IContextService
    {
        /// <summary>
        /// The file is read when the object is constructed, so a missing file throws from the
        /// constructor.
        /// </summary>
        private readonly Dictionary<string, string> _values = ReadKeyValues("Configuration.txt");

        /// <summary>
        /// Splits at the first '=' only, so "a = b=c" gives key "a" and value "b=c". Lines without
        /// '=' are dropped, and a key repeated after trimming makes ToDictionary throw.
        /// </summary>
        public static Dictionary<string, string> ReadKeyValues(string fileName) =>
            File.ReadAllLines(Path.Combine(Application.streamingAssetsPath, fileName))
                .Select(line => line.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());

        /// <summary>
        /// Returns null for a missing key.
        /// </summary>
        public string GetValue(string key) => _values.TryGetValue(key, out var value) ? value : null;

        public bool TryGetValue<T>(string key, out T value)
        {
            value = default;
            if (!_values.TryGetValue(key, out var text))
                return false;
            // Converts with the invariant culture, so "0.5" parses the same everywhere.
            // Unconvertible text throws instead of returning false.
            value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return true;
        }

        public T GetVariableValue<T>(string name)
        {
            // A missing key yields default(T).
            TryGetValue(name, out T value);
            return value;
        }
    }
}
