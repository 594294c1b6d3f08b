// Stand-in for Jotunn's entities (localization, console command): only what Cartografo calls.
using System;
using System.Collections.Generic;
using Jotunn.Managers;

namespace Jotunn.Entities
{
    /// <summary>One mod's texts, by language name (e.g. "English") then key (without '$').</summary>
    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> tokens)
        {
            if (!Languages.TryGetValue(language, out var texts))
                Languages[language] = texts = new Dictionary<string, string>();
            foreach (var par in tokens)
                texts[par.Key] = par.Value;
            LocalizationManager.Instance.Apply();
        }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}
