// Stand-in for the game server's panel API (Life.UI.UIPanel), not its UI: a panel holds its title,
// text, tab lines, buttons and input, and prints itself as plain text for the console.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Life.UI
{
    public class UIPanel
    {
        public enum PanelType { Text, Tab, Input }

        public string title;
        public readonly PanelType type;
        public string text;
        public string placeholder;
        /// <summary>What the player typed into an Input panel.</summary>
        public string inputText;
        /// <summary>Index of the tab line the player selected; -1 for none.</summary>
        public int selectedTab = -1;
        public readonly List<(string text, string secondText, int iconId, Action<UIPanel> action)> lines = new List<(string, string, int, Action<UIPanel>)>();
        public readonly List<(string text, Action<UIPanel> action)> buttons = new List<(string, Action<UIPanel>)>();

        public UIPanel(string title, PanelType type)
        {
            this.title = title;
            this.type = type;
        }

        public UIPanel SetTitle(string title) { this.title = title; return this; }
        public UIPanel SetText(string text) { this.text = text; return this; }
        public UIPanel SetInputPlaceholder(string placeholder) { this.placeholder = placeholder; return this; }

        public UIPanel AddButton(string text, Action<UIPanel> action)
        {
            buttons.Add((text, action));
            return this;
        }

        public UIPanel AddTabLine(string text, string secondText, int iconId, Action<UIPanel> action)
        {
            lines.Add((text, secondText, iconId, action));
            return this;
        }

        /// <summary>Runs the action of the selected tab line, if one is selected.</summary>
        public void SelectTab()
        {
            if (selectedTab >= 0 && selectedTab < lines.Count) lines[selectedTab].action?.Invoke(this);
        }

        private static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]*>", "").Replace("\n", " / ");

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Plain(title)).Append(" (").Append(type).Append(')');
            if (!string.IsNullOrEmpty(text)) sb.Append("\n  ").Append(Plain(text));
            for (int i = 0; i < lines.Count; i++)
                sb.Append("\n  ").Append(i + 1).Append(". ").Append(Plain(lines[i].text)).Append(" | ").Append(Plain(lines[i].secondText));
            if (type == PanelType.Input) sb.Append("\n  input: ").Append(Plain(placeholder));
            sb.Append("\n  buttons:");
            foreach (var b in buttons) sb.Append(" [").Append(Plain(b.text)).Append(']');
            return sb.ToString();
        }
    }
}
