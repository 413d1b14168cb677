/*
 * Loads plugin string resources from the Messages.*.nopres.xml files under the plugin's Languages
 * folder and writes them to the locale string table for every installed language. Resource values
 * are first collected per name with the culture of the file they came from, then matched against
 * existing rows fetched in a single query; missing rows are inserted and, only when updating is
 * requested, existing rows are overwritten. InstallAsync passes true and UpdateAsync passes false,
 * while UnInstallAsync deletes every resource whose name contains the given mask.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Xml;
using Nop.Core.Domain.Localization;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.KlaviyoConnector.Logger
{
    public class InstallLocaleResources
    {
        /// <summary>
        /// Install localized string resources for all available system languages
        /// Missing individual strings are added; when isUpdateIfFound is true existing strings
        /// are updated as well
        /// </summary>
        /// <param name="isUpdateIfFound">Whether to update existing string resources</param>
        private static async Task InstallAsync(bool isUpdateIfFound)
        {
            var resourcesNames = new List<string>();
            var resourcesFolder = $@"{PluginLog.Folder}Languages";

            var languageService = EngineContext.Current.Resolve<ILanguageService>();
            var lsrRepository = EngineContext.Current.Resolve<IRepository<LocaleStringResource>>();
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();

            var languages = await languageService.GetAllLanguagesAsync(true);

            if (languages.Any())
            {
                var resourcesPaths = new Dictionary<string, List<(string Lang, string Resource)>>(StringComparer.OrdinalIgnoreCase);

                foreach (var filePath in fileProvider.EnumerateFiles(fileProvider.MapPath(resourcesFolder), "*.nopres.xml", includeSubDirectories: true))
                {
                    var fileName = Path.GetFileName(filePath);
                    // The length check guarantees that Substring(9, 5) below has enough characters
                    // to read.
                    if (!fileName.StartsWith("Messages.", StringComparison.InvariantCultureIgnoreCase) || fileName.Length < 19)
                        continue;

                    // The culture is the five characters after the nine-character "Messages."
                    // prefix, so "Messages.en-US.nopres.xml" yields "en-US".
                    var lang = fileName.Substring(9, 5);
                    var resourceName = "";

                    // The reader is disposed at the end of each file's loop iteration.
                    using var reader = new XmlTextReader(filePath);
                    while (reader.Read())
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                if (reader.Name == "LocaleResource")
                                {
                                    var name = reader.GetAttribute("Name");
                                    // This continue applies to the while loop, so a LocaleResource
                                    // element without a usable Name is skipped and resourceName
                                    // keeps its previous value.
                                    if (string.IsNullOrWhiteSpace(name))
                                        continue;
                                    resourceName = name.Trim();
                                }

                                break;
                            case XmlNodeType.Text:
                            case XmlNodeType.CDATA:
                                // Text is recorded only while a LocaleResource name is pending, so
                                // text belonging to other elements is ignored.
                                if (!string.IsNullOrWhiteSpace(reader.Value) && !string.IsNullOrWhiteSpace(resourceName))
                                {
                                    var tuple = (Lang: lang, Resource: reader.Value.Trim());
                                    // The dictionary ignores case, so the same name from several
                                    // files, or spelled with different casing, accumulates into
                                    // one list under the first spelling seen.
                                    if (resourcesPaths.TryGetValue(resourceName, out var valueTuples))
                                        valueTuples.Add(tuple);
                                    else
                                        resourcesPaths[resourceName] = new List<(string Lang, string Resource)> { tuple };
                                }

                                // Clearing the name here means only the first non-empty text or
                                // CDATA node of an element is kept.
                                resourceName = "";
                                break;
                            case XmlNodeType.EndElement:
                                resourceName = "";
                                break;
                        }
                }

                if (resourcesPaths.Count > 0)
                {
                    resourcesNames = resourcesPaths.Keys.ToList();

                    // The rows are keyed by lowercase name and language id so the lookup below
                    // matches names regardless of casing.
                    var existingResources = lsrRepository.Table.Where(r => resourcesNames.Contains(r.ResourceName))
                        .ToList()
                        .ToLookup(r => (r.ResourceName.ToLowerInvariant(), r.LanguageId));

                    var addedRes = new List<LocaleStringResource>();
                    var updatedRes = new List<LocaleStringResource>();

                    foreach (var (resourceName, value) in resourcesPaths)
                        foreach (var lang in languages)
                        {
                            // When no file matches the language culture, the first value collected
                            // is used instead; with files for en-US and de-DE, a fr-FR language
                            // receives whichever was read first.
                            var resourceValue = value.FirstOrDefault(l => l.Lang.Equals(lang.LanguageCulture, StringComparison.InvariantCultureIgnoreCase)).Resource
                                                ?? value.FirstOrDefault().Resource;
                            if (string.IsNullOrWhiteSpace(resourceValue))
                                continue;

                            // A lookup returns an empty sequence for an unknown key, so existing
                            // is null for resources not yet stored.
                            var existing = existingResources[(resourceName.ToLowerInvariant(), lang.Id)].FirstOrDefault();
                            if (existing == null)
                            {
                                addedRes.Add(new LocaleStringResource
                                {
                                    LanguageId = lang.Id,
                                    ResourceName = resourceName,
                                    ResourceValue = resourceValue
                                });
                            }
                            else if (isUpdateIfFound)
                            {
                                // The existing entity is changed in place and saved with the
                                // others in the single update call below.
                                existing.ResourceValue = resourceValue;
                                updatedRes.Add(existing);
                            }
                        }

                    //insert new resources in one operation
                    if (addedRes.Any())
                        await lsrRepository.InsertAsync(addedRes);

                    //update existing resources in one operation
                    if (updatedRes.Any())
                        await lsrRepository.UpdateAsync(updatedRes);
                }
            }
        }

        //install
        public static async Task InstallAsync() => await InstallAsync(true);

        //update
        public static async Task UpdateAsync() => await InstallAsync(false);

        //uninstall
        public static async Task UnInstallAsync(string languageResourceMask)
        {
            if (string.IsNullOrWhiteSpace(languageResourceMask))
                return;

            var lsrRepository = EngineContext.Current.Resolve<IRepository<LocaleStringResource>>();
            // Contains matches the mask anywhere in the resource name, and each matching row is
            // then deleted with its own call.
            var res = lsrRepository.Table.Where(r => r.ResourceName.Contains(languageResourceMask)).ToList();

            foreach (var r in res)
                await lsrRepository.DeleteAsync(r);
        }
    }
}
