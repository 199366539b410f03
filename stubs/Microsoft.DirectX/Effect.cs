/*
 * Stand-in for Managed DirectX 9's Effect, which runs only on Windows. FromFile reads the .fx file
 * and notes the names and semantics of its top-level parameters and its technique names; nothing
 * is compiled or drawn. As Direct3D does, it answers null for a parameter the file does not declare
 * and refuses an undeclared technique or a value set through a null handle. SetValue keeps the value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.DirectX.Direct3D
{
    public class EffectHandle
    {
        internal EffectHandle(string name, string semantic)
        {
            Name = name;
            Semantic = semantic;
        }

        internal string Name { get; }
        internal string Semantic { get; }
        internal object Value { get; set; }
    }

    public class Effect : IDisposable
    {
        private readonly List<EffectHandle> parameters = new List<EffectHandle>();
        private readonly List<string> techniques = new List<string>();
        private string technique;

        private Effect()
        {
        }

        public static Effect FromFile(Device device, string sourceDataFile, object includeFile, string skipConstants,
            ShaderFlags flags, object pool)
        {
            var effect = new Effect();
            var source = Regex.Replace(File.ReadAllText(sourceDataFile), @"//[^\n]*|/\*.*?\*/", " ", RegexOptions.Singleline);
            var depth = 0;
            var statement = "";
            foreach (var c in source)
            {
                if (depth == 0 && (c == '{' || c == ';')) effect.Declare(statement);
                if (c == '{') depth++;
                else if (c == '}') depth--;
                if (depth == 0 && c != ';' && c != '}') statement += c;
                else statement = "";
            }

            return effect;
        }

        // Takes the top-level text in front of a block or a semicolon: a technique, or a parameter
        // ("float4x4 wvp : WorldViewProjection;"); structs and functions (a '(' before any '=') are passed over.
        private void Declare(string statement)
        {
            var head = Regex.Replace(statement.Split('=')[0], @"<[^>]*>|\[[^\]]*\]", " ");
            var words = head.Split(new[] { ' ', '\t', '\r', '\n', ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2 || head.Contains("(") || words[0] == "struct") return;
            if (words[0] == "technique") techniques.Add(words[1]);
            else
            {
                var semantic = head.Contains(":") ? head.Split(':')[1].Trim() : null;
                var name = head.Split(':')[0].Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Last();
                parameters.Add(new EffectHandle(name, semantic));
            }
        }

        public string Technique
        {
            get => technique;
            set => technique = techniques.Contains(value) ? value : throw new ArgumentException("No technique " + value);
        }

        public EffectHandle GetParameter(EffectHandle parent, string name) => parameters.FirstOrDefault(p => p.Name == name);

        public EffectHandle GetParameterBySemantic(EffectHandle parent, string semantic) =>
            parameters.FirstOrDefault(p => string.Equals(p.Semantic, semantic, StringComparison.OrdinalIgnoreCase));

        /// <summary>The value last set for the parameter.</summary>
        public object GetValue(EffectHandle parameter) => parameter.Value;

        public void SetValue(EffectHandle parameter, Matrix value) => Set(parameter, value);
        public void SetValue(EffectHandle parameter, Vector4 value) => Set(parameter, value);
        public void SetValue(EffectHandle parameter, Vector4[] value) => Set(parameter, value);
        public void SetValue(EffectHandle parameter, float value) => Set(parameter, value);
        public void SetValue(EffectHandle parameter, float[] value) => Set(parameter, value);
        public void SetValue(EffectHandle parameter, Texture value) => Set(parameter, value);

        private static void Set(EffectHandle parameter, object value)
        {
            if (parameter == null) throw new ArgumentNullException(nameof(parameter));
            parameter.Value = value;
        }

        public int Begin(int flags) => 1;

        public void BeginPass(int pass)
        {
        }

        public void EndPass()
        {
        }

        public void End()
        {
        }

        public void Dispose()
        {
        }
    }
}
