/*
 * Merges the compiled dictionaries under the assembly's Dictionaries folder into the running
 * Application's resources, skips any whose URI is already merged, and logs each step through
 * Logger.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Windows;

namespace Valrolor
{
    internal static class ResourceLoader
    {
        /// <summary>
        /// Set only after a full pass succeeds; an exception leaves it false so a later call
        /// retries, and the Source check below keeps those dictionaries from being added twice.
        /// </summary>
        private static bool _isLoaded=false;
        public static void Load()
        {
            // Without an Application there are no merged dictionaries to add to, and the call
            // returns without setting the flag.
            if (_isLoaded||Application.Current==null)
                return;

            try
            {
                var assemblyName=Assembly.GetExecutingAssembly().GetName().Name;
                var baseUri=$"pack://application:,,,/{assemblyName};component/Dictionaries/";
                var assembly=Assembly.GetExecutingAssembly();
                foreach (var resourceName in assembly.GetManifestResourceNames())
                {
                    // Compiled XAML is stored as BAML entries inside the assembly's .g.resources
                    // manifest resource.
                    if (!resourceName.EndsWith(".g.resources"))
                        continue;
                    using var stream=assembly.GetManifestResourceStream(resourceName);
                    if (stream==null)
                        continue;
                    using var reader=new ResourceReader(stream);
                    foreach (System.Collections.DictionaryEntry entry in reader)
                    {
                        var key=(string)entry.Key;
                        if (key.StartsWith("dictionaries/")&&key.EndsWith(".baml"))
                        {
                            // Example: the key dictionaries/colors.baml becomes
                            // dictionaries/colors.xaml, the prefix is cut to leave colors.xaml,
                            // and the Source becomes the pack URI base followed by colors.xaml.
                            var relativePath=key.Replace(".baml",".xaml").Replace("\\","/");
                            var dict=new ResourceDictionary{ Source=new Uri(baseUri+relativePath.Substring("dictionaries/".Length),UriKind.Absolute) };
                            var alreadyLoaded=false;
                            // Compares by absolute Source URI, so a dictionary merged earlier with
                            // the same URI counts as loaded; merged dictionaries with no Source
                            // are ignored.
                            foreach (ResourceDictionary existingDict in Application.Current.Resources.MergedDictionaries)
                                if (existingDict.Source!=null&&existingDict.Source.Equals(dict.Source))
                                {
                                    alreadyLoaded=true;
                                    break;
                                }
                            if (!alreadyLoaded)
                            {
                                Application.Current.Resources.MergedDictionaries.Add(dict);
                                Logger.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Information,0,"[ResourceLoader] Dictionnaire chargé : {0}",dict.Source);
                            }
                            else Logger.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Warning,0,"[ResourceLoader] Dictionnaire déjà chargé : {0}",dict.Source);
                        }
                    }
                }

                _isLoaded=true;
                Logger.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Information,0,"[ResourceLoader] Chargement des dictionnaires terminé.");
            }
            catch (Exception ex)
            {
                Logger.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Error,0,"[ResourceLoader] Erreur lors du chargement : {0}",ex);
            }
        }
    }
}
