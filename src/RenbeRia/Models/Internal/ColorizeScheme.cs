namespace RenbeRia.Models.Internal
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Windows.Media;

    /// <summary>
    /// Цветовая схема раскраски вкладок документов
    /// </summary>
    public class ColorizeScheme
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ColorizeScheme"/> class.
        /// </summary>
        /// <param name="name">Имя схемы</param>
        /// <param name="isEnabledToModify">Схема пользователя, которую можно изменять</param>
        public ColorizeScheme(string name, bool isEnabledToModify)
        {
            Name = name;
            IsEnabledToModify = isEnabledToModify;
            // ColorRules is never replaced, so this one subscription covers every rule added
            // later.
            ColorRules.CollectionChanged += ColorRulesOnCollectionChanged;
        }

        /// <summary>
        /// Изменился цвет одного из правил
        /// </summary>
        public event EventHandler ColorChanged;

        /// <summary>
        /// Имя схемы
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Схема пользователя, которую можно изменять
        /// </summary>
        public bool IsEnabledToModify { get; }

        /// <summary>
        /// Правила раскраски
        /// </summary>
        public ObservableCollection<ColorRule> ColorRules { get; } = new ObservableCollection<ColorRule>();

        /// <summary>
        /// Добавить правило по цветам в виде #RRGGBB
        /// </summary>
        public void AddColor(string backgroundHex, string textHex)
        {
            // Invalid color text throws from ConvertFromString, and no rule is added.
            ColorRules.Add(new ColorRule(
                (Color)ColorConverter.ConvertFromString(backgroundHex),
                (Color)ColorConverter.ConvertFromString(textHex)));
        }

        /// <summary>
        /// Добавить правила с общим цветом текста
        /// </summary>
        public void AddColors(List<string> backgroundHexes, string textHex)
        {
            // Rules are added in list order. A throw partway leaves the rules added before it.
            foreach (var backgroundHex in backgroundHexes)
                AddColor(backgroundHex, textHex);
        }

        /// <summary>
        /// Кисть фона правила; null, если правила нет
        /// </summary>
        public SolidColorBrush GetBrush(int index) => index < ColorRules.Count ? ColorRules[index].Brush : null;

        /// <summary>
        /// Кисть текста правила; null, если правила нет
        /// </summary>
        public SolidColorBrush GetTextBrush(int index) => index < ColorRules.Count ? ColorRules[index].TextBrush : null;

        /// <summary>
        /// Найти правило, маска документа которого подходит к имени документа
        /// </summary>
        public bool IsValidDocumentTitle(string title, bool isFamily, out ColorRule colorRule)
        {
            // Family documents are checked against the family masks, others against the project
            // masks.
            return TryFind(title, r => isFamily ? r.FamilyDocumentNameMask : r.DocumentNameMask, out colorRule);
        }

        /// <summary>
        /// Найти правило, маска вида которого подходит к подсказке вкладки
        /// </summary>
        public bool IsValidViewTabToolTip(string toolTip, bool isFamily, out ColorRule colorRule)
        {
            return TryFind(toolTip, r => isFamily ? r.FamilyViewNameMask : r.ViewNameMask, out colorRule);
        }

        /// <summary>
        /// Маска подходит, если она не пуста и текст содержит ее без учета регистра
        /// </summary>
        private bool TryFind(string text, Func<ColorRule, string> getMask, out ColorRule colorRule)
        {
            foreach (var rule in ColorRules)
            {
                var mask = getMask(rule);
                // Rules are checked in order and the first match wins. An empty mask or null text
                // never matches. Example: mask "ar" matches "Project_AR_01".
                if (!string.IsNullOrEmpty(mask) && text?.IndexOf(mask, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    colorRule = rule;
                    return true;
                }
            }

            colorRule = null;
            return false;
        }

        private void ColorRulesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only added rules get a handler; removals are not handled.
            if (e.NewItems == null)
                return;
            foreach (ColorRule rule in e.NewItems)
            {
                rule.PropertyChanged += RuleOnPropertyChanged;
            }
        }

        private void RuleOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Brush and TextBrush notifications are filtered out, so one color edit raises
            // ColorChanged once.
            if (e.PropertyName is nameof(ColorRule.Color) or nameof(ColorRule.TextColor))
                ColorChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
