// Stand-in for the DependencyPropertyGenerator package (source generator, not served): only the
// attribute that Valrolor's RectLighting is tagged with. Nothing is generated from it; the
// dependency properties it names are written by hand in RectLighting.xaml.GeneratedDependencyProperties.cs.
using System;

namespace DependencyPropertyGenerator;

/// <summary>Names a dependency property of type <typeparamref name="T"/> on the tagged class.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class DependencyPropertyAttribute<T> : Attribute
{
    public DependencyPropertyAttribute(string name) => Name = name;

    public string Name { get; }
    public object DefaultValue { get; set; }
    public string Category { get; set; }
    public string Description { get; set; }
    public bool InvokeMethodOnInitialization { get; set; }
}
