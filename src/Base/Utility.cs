using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Microsoft.Xna.Framework;

namespace Engine.Base
{
    /// <summary>
    /// Readers for the engine's XML attributes and parameter strings. Numbers use the invariant
    /// culture ("1.5"). A vector is its components separated by commas, with optional spaces and
    /// optional surrounding parentheses: "1,2,3", "1, 2, 3" and "(1, 2, 3)" are the same Vector3.
    /// A matrix is 16 such numbers, row by row (M11..M14, M21..M44). An array of vectors or
    /// matrices separates its items with ';': "1,0,0,1;0,1,0,1". A string that does not hold the
    /// exact component count, or a number that does not parse, throws FormatException.
    /// An absent attribute (or a null node) gives the default; the forms without a default give
    /// "" for strings, the zero vector for vectors, Matrix.Identity for matrices and an empty
    /// array for arrays.
    /// </summary>
    public static class Utility
    {
        private static string GetAttribute(XmlNode node, string name)
        {
            if (node == null || node.Attributes == null)
            {
                return null;
            }
            XmlAttribute attr = node.Attributes[name];
            return attr == null ? null : attr.Value;
        }

        /// <summary>"true" or "1" is true, "false" or "0" is false (case ignored).</summary>
        public static bool GetBoolAttribute(XmlNode node, string name, bool defaultValue)
        {
            string s = GetAttribute(node, name);
            if (s == null)
            {
                return defaultValue;
            }
            s = s.Trim();
            if (s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (s == "0" || string.Equals(s, "false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            throw new FormatException(string.Format("attribute {0}=\"{1}\" is not a bool", name, s));
        }

        public static float GetFloatAttribute(XmlNode node, string name, float defaultValue)
        {
            string s = GetAttribute(node, name);
            return s == null ? defaultValue : ParseFloat(s);
        }

        public static int GetIntAttribute(XmlNode node, string name, int defaultValue)
        {
            string s = GetAttribute(node, name);
            return s == null ? defaultValue : int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public static uint GetUintAttribute(XmlNode node, string name, uint defaultValue)
        {
            string s = GetAttribute(node, name);
            return s == null ? defaultValue : uint.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public static ulong GetUInt64Attribute(XmlNode node, string name, ulong defaultValue)
        {
            string s = GetAttribute(node, name);
            return s == null ? defaultValue : ulong.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>The attribute's text, or "" when it is absent (callers test for "").</summary>
        public static string GetStringAttribute(XmlNode node, string name)
        {
            return GetAttribute(node, name) ?? "";
        }

        public static Matrix GetMatrixAttribute(XmlNode node, string name)
        {
            string s = GetAttribute(node, name);
            return s == null ? Matrix.Identity : GetMatrixFromString(s);
        }

        public static Matrix[] GetMatrixArrayAttribute(XmlNode node, string name)
        {
            string[] items = SplitArray(GetAttribute(node, name));
            Matrix[] result = new Matrix[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                result[i] = GetMatrixFromString(items[i]);
            }
            return result;
        }

        public static Vector3 GetVector3Attribute(XmlNode node, string name)
        {
            return GetVector3Attribute(node, name, Vector3.Zero);
        }

        public static Vector3 GetVector3Attribute(XmlNode node, string name, Vector3 defaultValue)
        {
            string s = GetAttribute(node, name);
            return s == null ? defaultValue : GetVector3FromString(s);
        }

        public static Vector4 GetVector4Attribute(XmlNode node, string name)
        {
            return GetVector4Attribute(node, name, Vector4.Zero);
        }

        public static Vector4 GetVector4Attribute(XmlNode node, string name, Vector4 defaultValue)
        {
            string s = GetAttribute(node, name);
            return s == null ? defaultValue : GetVector4FromString(s);
        }

        public static Vector4[] GetVector4ArrayAttribute(XmlNode node, string name)
        {
            string[] items = SplitArray(GetAttribute(node, name));
            Vector4[] result = new Vector4[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                result[i] = GetVector4FromString(items[i]);
            }
            return result;
        }

        public static Matrix GetMatrixFromString(string s)
        {
            float[] f = ParseFloats(s, 16);
            Matrix m = new Matrix();
            m.M11 = f[0]; m.M12 = f[1]; m.M13 = f[2]; m.M14 = f[3];
            m.M21 = f[4]; m.M22 = f[5]; m.M23 = f[6]; m.M24 = f[7];
            m.M31 = f[8]; m.M32 = f[9]; m.M33 = f[10]; m.M34 = f[11];
            m.M41 = f[12]; m.M42 = f[13]; m.M43 = f[14]; m.M44 = f[15];
            return m;
        }

        public static Vector2 GetVector2FromString(string s)
        {
            float[] f = ParseFloats(s, 2);
            return new Vector2(f[0], f[1]);
        }

        public static Vector3 GetVector3FromString(string s)
        {
            float[] f = ParseFloats(s, 3);
            return new Vector3(f[0], f[1], f[2]);
        }

        public static Vector4 GetVector4FromString(string s)
        {
            float[] f = ParseFloats(s, 4);
            return new Vector4(f[0], f[1], f[2], f[3]);
        }

        /// <summary>
        /// 32-bit FNV-1a over the UTF-16 code units of s (for ASCII names the same as FNV-1a over
        /// the bytes). Stable across runs and machines, unlike string.GetHashCode; case-sensitive.
        /// A null string hashes like "".
        /// </summary>
        public static int GetStringHash(string s)
        {
            uint hash = 2166136261u;
            if (s != null)
            {
                for (int i = 0; i < s.Length; i++)
                {
                    hash ^= s[i];
                    hash *= 16777619u;
                }
            }
            return unchecked((int)hash);
        }

        /// <summary>
        /// Splits a parameter string (an SFX control's value, a particle action's data, a domain's
        /// parameters) into groups. Grammar:
        ///   groups := group { whitespace group }
        ///   group  := word | "(" text ")"
        /// A word is a run of characters without whitespace or parentheses, such as a number
        /// "30", a name "Target" or a vector "0,0,1". A parenthesised group may hold anything with
        /// balanced parentheses, spaces included, and is returned without its outer parentheses,
        /// so it can be split again or read as a vector.
        /// Control value (translateRound: axis, pivot, degrees): "(0, 0, 1) 0,0,0 30" gives
        /// { "0, 0, 1", "0,0,0", "30" }.
        /// Source action data ((domain name and parameters), rate, age, ageSigma, smoothGen):
        /// "(line ((0,0,0) (1,0,0))) 5 100 10 true" gives { "line ((0,0,0) (1,0,0))", "5", "100",
        /// "10", "true" }; the first group then splits into { "line", "(0,0,0) (1,0,0)" }, and the
        /// line domain splits that into its two points.
        /// Returns false (groups empty) for null or blank input, unbalanced parentheses, or a
        /// group glued to another without whitespace ("a(b)", "(a)b").
        /// </summary>
        public static bool SplitStringGroup(string s, out string[] groups)
        {
            groups = new string[0];
            if (s == null)
            {
                return false;
            }

            List<string> result = new List<string>();
            int i = 0;
            while (i < s.Length)
            {
                if (char.IsWhiteSpace(s[i]))
                {
                    i++;
                    continue;
                }
                if (s[i] == ')')
                {
                    return false;
                }

                int start = i;
                if (s[i] == '(')
                {
                    int depth = 0;
                    for (; i < s.Length; i++)
                    {
                        if (s[i] == '(')
                        {
                            depth++;
                        }
                        else if (s[i] == ')' && --depth == 0)
                        {
                            break;
                        }
                    }
                    if (i == s.Length)
                    {
                        return false;
                    }
                    result.Add(s.Substring(start + 1, i - start - 1).Trim());
                    i++;
                }
                else
                {
                    while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '(' && s[i] != ')')
                    {
                        i++;
                    }
                    result.Add(s.Substring(start, i - start));
                }

                if (i < s.Length && !char.IsWhiteSpace(s[i]))
                {
                    return false;
                }
            }

            if (result.Count == 0)
            {
                return false;
            }
            groups = result.ToArray();
            return true;
        }

        private static string[] SplitArray(string s)
        {
            if (s == null || s.Trim().Length == 0)
            {
                return new string[0];
            }
            return s.Split(';');
        }

        private static float ParseFloat(string s)
        {
            return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static float[] ParseFloats(string s, int count)
        {
            if (s == null)
            {
                throw new FormatException("missing vector");
            }
            string t = s.Trim();
            if (t.Length >= 2 && t[0] == '(' && t[t.Length - 1] == ')')
            {
                t = t.Substring(1, t.Length - 2);
            }
            string[] parts = t.Split(',');
            if (parts.Length != count)
            {
                throw new FormatException(string.Format("\"{0}\" does not hold {1} comma-separated numbers", s, count));
            }
            float[] result = new float[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = ParseFloat(parts[i]);
            }
            return result;
        }
    }
}
