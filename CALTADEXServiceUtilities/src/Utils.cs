/*
 * Resolves the display name and folder locations of a Chromium browser extension from a file or
 * folder path inside it. GetChromiumExtensionName asks GetChromiumExtensionManifestFolderPath for
 * the folder holding manifest.json, reads the manifest, and, when the name starts or ends with a
 * double underscore, looks the name up in the default locale's messages.json. Both folder helpers
 * trim a trailing backslash, move from a file to its folder, then climb at most ten parents while
 * the path lies below an "extensions" folder. Exceptions are passed to the logger, and the value
 * built so far is returned.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace CALTADEX.Service.Utilities
{
    public class Utils
    {
        public static string GetChromiumExtensionName(string fullpath)
        {
            // Stays empty unless a manifest is found and yields a name, so callers get an empty
            // string on every failure path.
            string name = string.Empty;

            try
            {
                string manifestPath = "";
                string manifestFolderPath = GetChromiumExtensionManifestFolderPath(fullpath);
                if (!string.IsNullOrEmpty(manifestFolderPath))
                {
                    manifestPath = Path.Combine(manifestFolderPath, "manifest.json");
                    if (!File.Exists(manifestPath))
                    {
                        return string.Empty;
                    }
                }
                else
                {
                    return string.Empty;
                }

                if (!string.IsNullOrEmpty(manifestPath))
                {
                    string manifestFile = File.ReadAllText(manifestPath);
                    if (manifestFile != null)
                    {
                        Common.Models.ChromiumExtensionManifest manifest = JsonConvert.DeserializeObject<Common.Models.ChromiumExtensionManifest>(manifestFile);
                        if (manifest != null)
                        {
                            // A name starting or ending with "__" is a locale placeholder, so the
                            // real name is taken from messages.json; if there is no default locale
                            // or its folder is missing, the result stays empty.
                            if (manifest.name.StartsWith("__") || manifest.name.EndsWith("__"))
                            {
                                if (!string.IsNullOrEmpty(manifest.default_locale))
                                {    
                                    string localesPath = Path.Combine(manifestFolderPath, "_locales", manifest.default_locale);
                                    if (Directory.Exists(localesPath))
                                    {
                                        string messages = File.ReadAllText(Path.Combine(localesPath, "messages.json"));
                                        if (messages != null)
                                        {
                                            Common.Models.ChromiumExtensionMessages I18nMessages = JsonConvert.DeserializeObject<Common.Models.ChromiumExtensionMessages>(messages);
                                            // Falls back to the raw manifest name when
                                            // messages.json has no extName entry or its message is
                                            // empty.
                                            name = (I18nMessages != null && I18nMessages.extName != null && !string.IsNullOrEmpty(I18nMessages.extName.message)) ? I18nMessages.extName.message : manifest.name;
                                        }
                                    }
                                }
                            }
                            else 
                            {
                                name = manifest.name;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Exception(ex);
            }

            return name;
        }

        public static string GetChromiumExtensionManifestFolderPath(string path)
        {
            // Trimming the trailing backslash keeps the later EndsWith("\\extensions") checks from
            // missing a path like "...\extensions\".
            string manifestPath = path.EndsWith("\\") ? path.TrimEnd('\\') : path;
            try
            {
                FileAttributes attr = File.GetAttributes(path);

                if ((attr & FileAttributes.Directory) != FileAttributes.Directory)
                {
                    // For a file path, the search starts from its containing folder, lowercased to
                    // match the lowercase "\\extensions" checks.
                    manifestPath = Path.GetDirectoryName(Path.GetFullPath(path)).ToLower();
                }

                // The extensions root holds many extensions rather than one, so no single manifest
                // folder exists.
                if (manifestPath.EndsWith("\\extensions"))
                {
                    manifestPath = string.Empty;
                }
                else if (manifestPath.Contains("\\extensions\\"))
                {
                    // Example: starting at ...\extensions\abc\1.0\js with no manifest.json there,
                    // the parent ...\1.0 is not the extensions folder, so the loop moves up to
                    // ...\1.0; if manifest.json exists there, the loop stops and that folder is
                    // returned. After ten climbs without a match, the last folder reached is
                    // returned.
                    for (int i = 0; i < 10; i++)
                    {
                        if (File.Exists(Path.Combine(manifestPath, "manifest.json")))
                        {
                            break;
                        }
                        else if (Path.GetDirectoryName(manifestPath).EndsWith("\\extensions"))
                        {
                            // Reaching the folder directly below extensions without a manifest
                            // means none exists on this branch.
                            manifestPath = string.Empty;
                            break;
                        }
                        else
                        {
                            manifestPath = Directory.GetParent(manifestPath).FullName.ToLower();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Exception(ex);
            }

            return manifestPath;
        }

        public static string GetChromiumExtensionFolderPath(string path)
        {
            string extensionPath = path.EndsWith("\\") ? path.TrimEnd('\\') : path;
            try
            {
                FileAttributes attr = File.GetAttributes(path);

                if ((attr & FileAttributes.Directory) != FileAttributes.Directory)
                {
                    extensionPath = Path.GetDirectoryName(Path.GetFullPath(path)).ToLower();
                }


                if (extensionPath.EndsWith("\\extensions"))
                {
                    extensionPath = string.Empty;
                }
                else if (extensionPath.Contains("\\extensions\\"))
                {
                    // Climbs until the parent is the extensions folder, returning the extension's
                    // own top folder without checking for manifest.json; e.g.
                    // ...\extensions\abc\1.0\js goes to ...\1.0 and then ...\abc, where the loop
                    // stops.
                    for (int i = 0; i < 10; i++)
                    {

                        if (Path.GetDirectoryName(extensionPath).EndsWith("\\extensions"))
                        {
                            break;
                        }
                        else
                        {
                            extensionPath = Directory.GetParent(extensionPath).FullName.ToLower();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Exception(ex);
            }

            return extensionPath;
        }
    }
}
