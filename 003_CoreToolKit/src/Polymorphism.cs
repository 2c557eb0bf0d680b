/*
 * Finds concrete classes that derive from a base type across assemblies, gives each a
 * discriminator, and passes the resulting registrations to Serializer as a JSON profile. Discover
 * skips null assemblies, keeps the loadable types from a partly failing assembly, and skips an
 * assembly that fails in any other way. When two types share a discriminator, ignoring case, the
 * one found last wins. DiscoveryMessages holds French message texts, two of which are used as
 * exception messages here.
 */
using System;

using System.Collections.Concurrent;

using System.Collections.Generic;

using System.Linq;

using System.Reflection;
using CoreToolKit.IO;



namespace CoreToolKit

{

public static class DiscoveryMessages

{

/// <summary>
/// These are public mutable static fields, so any code can replace the texts at run time.
/// </summary>
public static string ScanStarted = "Démarrage du scan des assemblies...";

public static string ScanCompleted = "Scan terminé.";

public static string ScanAssembly = "Scan de l'assembly : {0}";

public static string RegisterType = "Type découvert : {0} (disc={1})";

public static string SkipAbstract = "Abstrait ignoré : {0}";

public static string SkipGenericDef = "Générique non-construit ignoré : {0}";

public static string SkipNotAssignable = "Non assignable ignoré : {0}";

public static string DiscriminatorCollision = "Collision de discriminant '{0}' : {1} remplace {2}";

public static string NoAssembly = "Aucun assembly fourni.";

public static string InvalidBase = "Type de base nul.";

public static string UnknownError = "Erreur inattendue: {0}";

}



/// <summary>
/// Because Inherited is false, a subclass does not pick up its base class's key and falls back to
/// the factory or its type name.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]

public sealed class DiscriminatorAttribute : Attribute

{

public string Key { get; private set; }

public DiscriminatorAttribute(string key)

{

Key = key;

}

}



public static class PolymorphicDiscovery

{

public static IList<PolymorphicRegistration> Discover(Type baseType, IEnumerable<Assembly> assemblies, string discriminatorPropertyName, Func<Type, string> discriminatorFactory, Func<Type, bool> filter)

{

if (baseType == null) throw new ArgumentNullException("baseType", DiscoveryMessages.InvalidBase) ;

if (assemblies == null) throw new ArgumentNullException("assemblies", DiscoveryMessages.NoAssembly);



var results = new List<PolymorphicRegistration>();



foreach (var asm in assemblies)

{

if (asm == null) continue;

IEnumerable<Type> types;

try

{

types = asm.GetTypes();

}

catch (ReflectionTypeLoadException rtle)

{

// When some types fail to load, the types that did load are still scanned.
types = rtle.Types != null ? rtle.Types.Where(t => t!=null).ToArray() : Array.Empty<Type>();

}

catch (Exception)

{

continue;

}



foreach (var t in types)

{

if (t == null) continue;

if (!baseType.IsAssignableFrom(t)) continue;

// Only non-abstract, closed classes pass, including the base type itself when it qualifies. The
// optional filter runs last.
if (!t.IsClass || t.IsAbstract || t.IsGenericTypeDefinition) continue;

if (filter != null && !filter(t)) continue;



var attr = System.Attribute.GetCustomAttribute(t, typeof(DiscriminatorAttribute)) as DiscriminatorAttribute;

// The discriminator comes from the attribute key first, then the factory, then the bare type name.
string disc = attr != null ? attr.Key : (discriminatorFactory != null ? discriminatorFactory(t) : t.Name);



// A blank property name defaults to "type".
results.Add(new PolymorphicRegistration(baseType, disc, t) { BaseType = baseType, Discriminator = disc, ConcreteType = t, DiscriminatorPropertyName = string.IsNullOrWhiteSpace(discriminatorPropertyName) ? "type" : discriminatorPropertyName });

}

}



// Gérer collisions de discriminant (le dernier l'emporte)

var deduped = new List<PolymorphicRegistration>();

// Example: "Circle" found in assembly A and "circle" found in assembly B form one group, and only
// B's type is kept. Groups keep the order of their first occurrence.
foreach (var group in results.GroupBy(r => r.Discriminator, StringComparer.OrdinalIgnoreCase))

{

var chosen = group.Last();

deduped.Add(chosen);

}



return deduped;

}



public static IList<PolymorphicRegistration> Discover<TBase>(IEnumerable<Assembly> assemblies, string discriminatorPropertyName, Func<Type, string> discriminatorFactory, Func<Type, bool> filter)

{

return Discover(typeof(TBase), assemblies, discriminatorPropertyName, discriminatorFactory, filter);

}



public static void ConfigureSerializerFromAssemblies(

Type baseType,

IEnumerable<Assembly> assemblies,

string discriminatorPropertyName,

Func<Type, string> discriminatorFactory,

Func<Type, bool> filter)

{

// The profile uses Newtonsoft.Json with indented output and omits null values.
var registrations = Discover(baseType, assemblies, discriminatorPropertyName, discriminatorFactory, filter);



// Profil JSON par défaut

var profile = new Serializer.PolymorphicJsonProfile(

registrations,

Newtonsoft.Json.Formatting.Indented,

Newtonsoft.Json.NullValueHandling.Ignore

);



// Appliquer

Serializer.ConfigureJson(profile);

}



public static void ConfigureSerializerFromAssemblies<TBase>(

IEnumerable<Assembly> assemblies,

string discriminatorPropertyName,

Func<Type, string> discriminatorFactory,

Func<Type, bool> filter)

{

ConfigureSerializerFromAssemblies(typeof(TBase), assemblies, discriminatorPropertyName, discriminatorFactory, filter);

}

}

}
