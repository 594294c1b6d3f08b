// Stand-in for Jotunn's managers (GUI, localization, console commands, configuration sync): only what Cartografo calls.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager instance;
        public static GUIManager Instance => instance ??= new GUIManager();

        public Font AveriaSerif { get; } = new Font("AveriaSerifLibre-Regular");
        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");

        public ColorBlock ValheimScrollbarHandleColorBlock => new ColorBlock
        {
            normalColor = new Color(0.83f, 0.56f, 0.26f, 1f),
            highlightedColor = new Color(1f, 0.71f, 0.36f, 1f),
            pressedColor = new Color(0.65f, 0.43f, 0.2f, 1f),
            selectedColor = new Color(1f, 0.71f, 0.36f, 1f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };

        /// <summary>A wood-coloured panel (RectTransform + Image) under parent, sized width x height at position.</summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            var painel = new GameObject("Woodpanel", typeof(RectTransform), typeof(Image));
            painel.transform.SetParent(parent, false);
            var rect = (RectTransform)painel.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            painel.GetComponent<Image>().color = new Color(0.42f, 0.29f, 0.18f, 1f);
            return painel;
        }
    }

    /// <summary>Forwards the mods' texts into the game's Localization: English first, then the selected language over it.</summary>
    public class LocalizationManager
    {
        private static LocalizationManager instance;
        public static LocalizationManager Instance => instance ??= new LocalizationManager();

        private readonly List<CustomLocalization> localizations = new List<CustomLocalization>();

        public CustomLocalization GetLocalization()
        {
            if (localizations.Count == 0) localizations.Add(new CustomLocalization());
            return localizations[0];
        }

        /// <summary>Adds every text for the game's current language; the host calls it again after a language switch.</summary>
        public void Apply()
        {
            var jogo = Localization.instance;
            if (jogo == null) return;
            foreach (string idioma in new[] { "English", jogo.GetSelectedLanguage() }.Distinct())
                foreach (var loc in localizations)
                    if (loc.Languages.TryGetValue(idioma, out var textos))
                        foreach (var par in textos)
                            jogo.AddWord(par.Key, par.Value);
        }
    }

    public class CommandManager
    {
        private static CommandManager instance;
        public static CommandManager Instance => instance ??= new CommandManager();

        private readonly List<ConsoleCommand> commands = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd) => commands.Add(cmd);

        /// <summary>Host: runs a typed console line ("name arg1 arg2"); false when no command has that name.</summary>
        public bool Run(string line)
        {
            string[] partes = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var cmd = partes.Length > 0 ? commands.FirstOrDefault(c => string.Equals(c.Name, partes[0], StringComparison.OrdinalIgnoreCase)) : null;
            if (cmd == null) return false;
            cmd.Run(partes.Skip(1).ToArray());
            return true;
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
    }

    public class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>
        /// Host: values "sent by the server" (text as in the .cfg) are set on the admin-only entries they name
        /// (others are ignored, as Jotunn syncs only those), then OnConfigurationSynchronized is raised.
        /// Returns how many entries took a value.
        /// </summary>
        public static int ApplyFromServer(ConfigFile config, bool initial, params (string section, string key, string value)[] values)
        {
            int aplicados = 0;
            foreach (var (section, key, value) in values)
            {
                var entry = config[section, key];
                if (entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true))
                {
                    entry.SetSerializedValue(value);
                    aplicados++;
                }
            }
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial });
            return aplicados;
        }
    }
}
