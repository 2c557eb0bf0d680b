/*
 * Data model for a structured editor. StructuredFieldChoice is an immutable value and label pair;
 * StructuredField is a change-notifying node whose Children form a tree and whose Choices hold
 * options; StructuredFieldDesignData builds a fixed sample tree. Every settable StructuredField
 * property goes through Set, which raises PropertyChanged with the property's name only when the
 * value really changes. Key and both collections are fixed at construction, so changes to
 * collection contents are reported by the collections themselves, not by PropertyChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Valrolor.UI
{
    /// <summary>Choix d'énumération affiché sans transférer de logique métier dans le contrôle.</summary>
    public sealed class StructuredFieldChoice
    {
        public string Value { get; }
        public string Label { get; }
        /// <summary>
        /// Label is required but Value may be null.
        /// </summary>
        public StructuredFieldChoice(string value, string label) { Value = value; Label = label ?? throw new ArgumentNullException(nameof(label)); }
    }

    /// <summary>Champ structuré présenté sans modifier les objets de données fournis par l'intégrateur.</summary>
    public sealed class StructuredField : INotifyPropertyChanged
    {
        /// <summary>
        /// The constructor rejects a null label and the setter maps null to "", so Label is never
        /// null; Text has no such mapping and can be set to null.
        /// </summary>
        private string label, text = "", validationMessage = "";
        private StructuredFieldKind kind;
        private bool isReadOnly, isVisible = true;
        /// <summary>
        /// Both commands stay null until the caller assigns them.
        /// </summary>
        private ICommand addCommand, removeCommand;
        private string addCaption = "", removeCaption = "";
        public string Key { get; }
        public string Label { get => label; set => Set(ref label, value ?? ""); }
        public ObservableCollection<StructuredFieldChoice> Choices { get; } = new ObservableCollection<StructuredFieldChoice>();
        public StructuredFieldKind Kind { get => kind; set => Set(ref kind, value); }
        public string Text { get => text; set => Set(ref text, value); }
        public bool IsReadOnly { get => isReadOnly; set => Set(ref isReadOnly, value); }
        public bool IsVisible { get => isVisible; set => Set(ref isVisible, value); }
        public string ValidationMessage { get => validationMessage; set => Set(ref validationMessage, value ?? ""); }
        public ObservableCollection<StructuredField> Children { get; } = new ObservableCollection<StructuredField>();
        public ICommand AddCommand { get => addCommand; set => Set(ref addCommand, value); }
        public ICommand RemoveCommand { get => removeCommand; set => Set(ref removeCommand, value); }
        public string AddCaption { get => addCaption; set => Set(ref addCaption, value ?? ""); }
        public string RemoveCaption { get => removeCaption; set => Set(ref removeCaption, value ?? ""); }
        public StructuredField(string key, string label, StructuredFieldKind kind = StructuredFieldKind.Text) { Key = key ?? throw new ArgumentNullException(nameof(key)); this.label = label ?? throw new ArgumentNullException(nameof(label)); this.kind = kind; }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The static Equals handles nulls on either side and compares strings by content, so
        /// setting Text to "a" twice raises the event once; CallerMemberName supplies names such as
        /// "Text".
        /// </summary>
        private void Set<T>(ref T target, T value, [CallerMemberName] string property = null) { if (Equals(target, value)) return; target = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property)); }
    }

    /// <summary>Jeu de démonstration inerte pour le designer et les fonctionnalités en lecture seule.</summary>
    public sealed class StructuredFieldDesignData : ObservableCollection<StructuredField>
    {
        public StructuredFieldDesignData()
        {
            // Values are stored as plain text; Kind does not parse them, so "12,50" stays a
            // string.
            Add(new StructuredField("designation", "Désignation") { Text = "Pièce à vérifier" });
            Add(new StructuredField("quantity", "Quantité", StructuredFieldKind.Decimal) { Text = "12,50" });
            Add(new StructuredField("date", "Date", StructuredFieldKind.Date) { Text = "07/11/2026" });
            // The child goes into the collection field's Children, so the top-level list holds
            // four fields, not five.
            StructuredField lines = new StructuredField("lines", "Lignes", StructuredFieldKind.Collection); lines.Children.Add(new StructuredField("one", "Ligne 1") { Text = "Proposition conservée" }); Add(lines);
        }
    }
}
