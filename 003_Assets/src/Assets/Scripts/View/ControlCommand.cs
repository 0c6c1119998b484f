/*
 * Turns one control line into a ControlCommand, and accepts it only if a non-blank Type is found.
 * JsonUtility is tried first. If it throws, returns null, or yields no Type, a regex fallback
 * pulls each field out by key, which also accepts keys in another case.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace DecipheringMaster.View
{
    /// <summary>
    /// Serializable, so JsonUtility can fill these public fields by exact name.
    /// </summary>
    [Serializable]
    public sealed class ControlCommand
    {
        public string Type;
        public string User;
        public string Name;
        public int Count;
        public string Password;
        public string Content;

        public static bool TryParse(string json, out ControlCommand command)
        {
            command = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            // Any parse exception is swallowed, and the loose parser gets the line instead.
            try
            {
                var parsed = JsonUtility.FromJson<ControlCommand>(json);
                if (parsed != null && !string.IsNullOrWhiteSpace(parsed.Type))
                {
                    command = parsed;
                    return true;
                }
            }
            catch (Exception)
            {
            }

            // Also reached when JsonUtility succeeds but Type is blank. For example,
            // {"type":"gift"} leaves Type empty under JsonUtility's exact field names, but the
            // regex still finds it.
            return TryParseLoose(json, out command);
        }

        private static bool TryParseLoose(string json, out ControlCommand command)
        {
            command = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            var type = ExtractJsonString(json, "Type") ?? ExtractJsonString(json, "type");
            if (string.IsNullOrWhiteSpace(type))
            {
                return false;
            }

            // String fields that are missing stay null, and a missing or unparseable Count becomes
            // 0.
            command = new ControlCommand
            {
                Type = type,
                User = ExtractJsonString(json, "User") ?? ExtractJsonString(json, "user"),
                Name = ExtractJsonString(json, "Name") ?? ExtractJsonString(json, "name"),
                Password = ExtractJsonString(json, "Password") ?? ExtractJsonString(json, "password"),
                Content = ExtractJsonString(json, "Content") ?? ExtractJsonString(json, "content"),
                Count = ExtractJsonInt(json, "Count") ?? ExtractJsonInt(json, "count") ?? 0
            };

            return true;
        }

        /// <summary>
        /// Matches "key": "value" with any whitespace around the colon. The value stops at the next
        /// double quote, and escape sequences are not decoded.
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            var match = Regex.Match(
                json,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"",
                RegexOptions.IgnoreCase);

            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Matches an optional minus sign followed by digits, e.g. "Count": 3 gives 3. Digits that
        /// overflow int make TryParse fail, so null is returned.
        /// </summary>
        private static int? ExtractJsonInt(string json, string key)
        {
            var match = Regex.Match(
                json,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?\\d+)",
                RegexOptions.IgnoreCase);

            if (!match.Success)
            {
                return null;
            }

            return int.TryParse(match.Groups[1].Value, out var value) ? value : (int?)null;
        }
    }
}
