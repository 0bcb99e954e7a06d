/*
 * Converts a zipped set of XML address files into semicolon-separated CSV files in a configured
 * folder. Execute opens the archive, reads the type lists from the type entries, then for each
 * region folder parses address objects, houses and the administrative hierarchy, in that order.
 * These parsers share one per-region dictionary from object id to object kind: ParseObjects and
 * ParseHouse fill it, and GetRelation keeps only links whose object is in it, so the hierarchy has
 * to be read last. Records whose ENDDATE has already passed are printed to the console and left
 * out of the output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using Bralanor.Msa.Common.Helpers;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Dal.Addresses.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;

namespace TORTELIO.Storage.Server.Processing.Commands
{
    /// <summary>
    /// Settings are read once in the constructor, and Execute does all of the work.
    /// </summary>
    public class PrepareAddressesToLoadCommand : ICommand
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Path of the zip archive; when it is empty, Execute does nothing.
        /// </summary>
        readonly string _file;
        /// <summary>
        /// Region folder names from a comma-separated setting, with empty pieces dropped, so
        /// "77,,50" gives ["77", "50"].
        /// </summary>
        private readonly List<string> _regions;
        /// <summary>
        /// Target folder; each CSV name is combined with it.
        /// </summary>
        private readonly string _savePath;

        public PrepareAddressesToLoadCommand(ISettings settings, ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<PrepareAddressesToLoadCommand>();
            _file = MessageHandlerSettingsHelper.GetAttStrValue(settings, "file", string.Empty);
            _regions = MessageHandlerSettingsHelper.GetAttStrValue(settings, "regions", string.Empty)?.Split(new[] { ",", }, StringSplitOptions.RemoveEmptyEntries).ToList();
            _savePath = MessageHandlerSettingsHelper.GetAttStrValue(settings, "savePath", string.Empty);
        }

        public void Execute()
        {
            // An empty file setting makes the command return without logging anything.
            if (string.IsNullOrEmpty(_file))
                return;

            if (!File.Exists(_file))
            {
                _logger.LogError($"File {_file} not exists for load address");
                return;
            }
            using (var zipToOpen = new FileStream(_file, FileMode.Open))
            {
                using (var zip = new ZipArchive(zipToOpen))
                {
                    // Each type entry is found by path prefix, and ParseAddressTypes throws when
                    // one is missing, so all five entries must be present in the archive.
                    var addressTypes = ParseAddressTypes(zip, "AS_ADDR_OBJ_TYPES", "ADDRESSOBJECTTYPE");
                    ParseAddressTypes(zip, "AS_APARTMENT_TYPES", "APARTMENTTYPE");
                    var houseTypes = ParseAddressTypes(zip, "AS_HOUSE_TYPES", "HOUSETYPE");
                    ParseAddressTypes(zip, "AS_ROOM_TYPES", "ROOMTYPE");
                    // ParseHouse looks up the additional house types by id to label the ADDNUM
                    // parts; ToDictionary throws if an id repeats.
                    var addTypes = ParseAddressTypes(zip, "AS_ADDHOUSE_TYPES", "HOUSETYPE").ToDictionary(x => x.Id);

                    CsvExport(Path.Combine(_savePath, "AddressTypes.csv"), addressTypes, x => $"{x.Id};{x.Name};{x.Level};{x.ShortName};");
                    CsvExport(Path.Combine(_savePath, "HouseTypes.csv"), houseTypes, x => $"{x.Id};{x.Name};{x.Level};{x.ShortName};");

                    // A region is the first path segment of any entry with at least two segments,
                    // so "77/AS_HOUSES_x.XML" gives "77", while top-level entries give none; the
                    // names are deduplicated and sorted.
                    var regions = zip.Entries.Select(x => x.FullName.Split(new[] {"/"}, StringSplitOptions.RemoveEmptyEntries).ToList()).Where(x => x.Count > 1).Select(x => x.First()).Distinct().OrderBy(x => x).ToList();

                    // Only archive regions named in the configured list are kept; a configured
                    // name that is not in the archive is simply not processed.
                    if (_regions.FastAny())
                        regions = regions.Where(x => _regions.Contains(x)).ToList();

                    foreach (var region in regions)
                    {
                        // A new map per region records each parsed object id with its kind
                        // (address object or house), so GetRelation can filter and label links for
                        // this region only.
                        var elementsDic = new Dictionary<long, AddressObjType>();

                        // Matching uses Contains, so entries that extend the name (the params and
                        // division files) are left out. First throws if the region has no such entry.
                        var entry = zip.Entries.First(x => x.FullName.Contains($"{region}/AS_ADDR_OBJ") && !x.FullName.Contains($"{region}/AS_ADDR_OBJ_PARAMS") && !x.FullName.Contains($"{region}/AS_ADDR_OBJ_DIVISION"));

                        List<AddressElement> addressElements;
                        // Address types are keyed as short name plus level, such as "st_7", so
                        // ParseObjects can resolve a non-numeric TYPENAME; ToDictionary throws if
                        // two types share a short name and level.
                        using (var file = entry.Open())
                            addressElements = ParseObjects(entry.Open(), "OBJECT", "NAME", elementsDic, AddressObjType.AddressObj, "TYPENAME", addressTypes.ToDictionary(x => $"{x.ShortName}_{x.Level}",x=>x));

                        // Same column layout as the houses file: level, type id, actual, active,
                        // parent id, object id, name, post index.
                        CsvExport(Path.Combine(_savePath, $"Address{region}.csv"), addressElements,
                            x => $"{x?.Level};{x?.TypeId};{x.IsActual};{x.IsActive};{x.ParentId};{x.ObjectId};{x.Name};{x.PostIndex};");


                        // Post codes for houses come from the region's parameters entry and are
                        // matched to houses by object id.
                        entry = zip.Entries.First(x => x.FullName.Contains($"{region}/AS_HOUSES") && !x.FullName.Contains($"{region}/AS_HOUSES_PARAMS"));
                        var postIndexes = ParsePostIndexes(zip, region);
                        using (var file = entry.Open())
                            addressElements = ParseHouse(entry.Open(), addTypes, postIndexes, elementsDic,
                                AddressObjType.House);
                        CsvExport(Path.Combine(_savePath, $"Houses{region}.csv"), addressElements,
                            x => $"{x?.Level};{x?.TypeId};{x.IsActual};{x.IsActive};{x.ParentId};{x.ObjectId};{x.Name};{x.PostIndex};");

                        // Both object kinds are already in elementsDic at this point, which
                        // GetRelation needs in order to keep their links.
                        entry = zip.Entries.First(x => x.FullName.Contains($"{region}/AS_ADM_HIERARCHY"));
                        List<AddressRelation> relations;
                        using (var file = entry.Open())
                            relations = GetRelation(entry.Open(), elementsDic);

                        CsvExport(Path.Combine(_savePath, $"Hierarchy{region}.csv"), relations,
                            x => $"{x?.ParentId};{x.ObjectId};{x.ObjectType};");

                    }
                }
            }

        }

        /// <summary>
        /// Reads ITEM elements into parent–child links, copying the object kind from the map; items
        /// that are expired or whose OBJECTID is not in the map are skipped. DateTime.Parse and
        /// long.Parse throw on a missing or malformed attribute.
        /// </summary>
        private List<AddressRelation> GetRelation(Stream file, Dictionary<long, AddressObjType> addressElementsDic)
        {
            var report = new List<AddressRelation>();

            var xml = new XPathDocument(file);
            var navigator = xml.CreateNavigator();
            var nodes = navigator.Select("//ITEM");
            foreach (XPathNavigator nav in nodes)
            {
                if (DateTime.Parse(nav.GetAttribute("ENDDATE", string.Empty)) < DateTime.Now)
                {
                    Console.WriteLine(nav.OuterXml);
                    continue;
                }

                var element = new AddressRelation
                {
                    ObjectId = long.Parse(nav.GetAttribute("OBJECTID", string.Empty)),
                    ParentId = long.Parse(nav.GetAttribute("PARENTOBJID", string.Empty)),


                };

                if (addressElementsDic.ContainsKey(element.ObjectId))
                {
                    element.ObjectType = addressElementsDic[element.ObjectId];

                    report.Add(element);
                }



            }


            return report;
        }

        /// <summary>
        /// Reads every element named root from the first entry whose path starts with fileName. ID
        /// is parsed with int.Parse and is required, LEVEL is optional, and rows with ID 0 are
        /// dropped.
        /// </summary>
        private List<AddressType> ParseAddressTypes(ZipArchive zip, string fileName, string root)
        {
            var entry = zip.Entries.FirstOrDefault(x => x.FullName.StartsWith(fileName));

            if (entry == null)
                throw new Exception($"Can't find file {fileName}");

            var report = new List<AddressType>();

            var xml = new XPathDocument(entry.Open());
            var navigator = xml.CreateNavigator();
            var nodes = navigator.Select($"//{root}");
            foreach (XPathNavigator nav in nodes)
            {
                var element = new AddressType
                {
                    Id = int.Parse(nav.GetAttribute("ID", string.Empty)),
                };

                if (element.Id != 0)
                {
                    if (int.TryParse(nav.GetAttribute("LEVEL", string.Empty), out var level))
                    {
                        element.Level = level;
                    }

                    element.Name = nav.GetAttribute("NAME", string.Empty);
                    element.ShortName = nav.GetAttribute("SHORTNAME", string.Empty);

                    report.Add(element);
                }
            }

            return report;
        }

        /// <summary>
        /// Builds an AddressElement for each unexpired root element and records its id in dic with
        /// the given kind; for a repeated id the first kind stays. A non-integer OBJECTID, ISACTIVE
        /// or ISACTUAL throws and stops the whole run, while LEVEL may be absent.
        /// </summary>
        private List<AddressElement> ParseObjects(Stream file, string root, string name, Dictionary<long, AddressObjType> dic, AddressObjType addressObjType, string typeAttribute = null, Dictionary<string, AddressType> types = null, Dictionary<long, string> postIndexes = null)
        {
            var report = new List<AddressElement>();

            var xml = new XPathDocument(file);
            var navigator = xml.CreateNavigator();
            var nodes = navigator.Select($"//{root}");
            foreach (XPathNavigator nav in nodes)
            {
                if (DateTime.Parse(nav.GetAttribute("ENDDATE", string.Empty)) < DateTime.Now)
                {
                    Console.WriteLine(nav.OuterXml);
                    continue;
                }

                var element = new AddressElement();

                if (!long.TryParse(nav.GetAttribute("OBJECTID", string.Empty), out var id))
                    throw new Exception("Can't get OBJECTID");

                if (!int.TryParse(nav.GetAttribute("ISACTIVE", string.Empty), out var isactive))
                    throw new Exception("Can't get ISACTIVE");

                if (!int.TryParse(nav.GetAttribute("ISACTUAL", string.Empty), out var isactual))
                    throw new Exception("Can't get ISACTUAL");

                if (int.TryParse(nav.GetAttribute("LEVEL", string.Empty), out var level))
                {
                    element.Level = level;
                }

                // All fields are set, and the record added, only inside this block, so a call
                // without a type attribute name returns an empty list.
                if (!string.IsNullOrEmpty(typeAttribute))
                {
                    if (int.TryParse(nav.GetAttribute(typeAttribute, string.Empty), out var type))
                    {
                        element.TypeId = type;
                    }
                    else if (types != null)
                    {
                        // A non-numeric type is looked up by name and level, so TYPENAME "st" at
                        // LEVEL 7 becomes key "st_7"; a missing LEVEL uses 0, and an unknown key
                        // throws KeyNotFoundException.
                        element.TypeId = types[$"{nav.GetAttribute(typeAttribute, string.Empty)}_{element.Level ?? 0}"].Id;
                    }

                    if (postIndexes != null)
                    {
                        if (postIndexes.TryGetValue(id, out var postIndex))
                        {
                            element.PostIndex = postIndex;
                        }
                    }

                    element.ObjectId = id;
                    element.ObjectGUID = nav.GetAttribute("OBJECTGUID", string.Empty);
                    element.Name = nav.GetAttribute(name, string.Empty);

                    // The flags are true only for the value 1; any other integer gives false.
                    element.IsActive = isactive == 1;
                    element.IsActual = isactual == 1;

                    report.Add(element);

                    if (!dic.ContainsKey(element.ObjectId))
                    {
                        dic.Add(element.ObjectId, addressObjType);
                    }
                }
            }

            return report;
        }

        /// <summary>
        /// Works like ParseObjects for HOUSE elements: the type comes from HOUSETYPE, the name is
        /// built from HOUSENUM plus up to two additional parts, and each unexpired house is added
        /// and recorded in dic.
        /// </summary>
        private List<AddressElement> ParseHouse(Stream file, Dictionary<int, AddressType> addTypes, Dictionary<long, string> postIndexes, Dictionary<long, AddressObjType> dic, AddressObjType addressObjType)
        {
            var report = new List<AddressElement>();

            var xml = new XPathDocument(file);
            var navigator = xml.CreateNavigator();
            var nodes = navigator.Select($"//HOUSE");
            foreach (XPathNavigator nav in nodes)
            {
                if (DateTime.Parse(nav.GetAttribute("ENDDATE", string.Empty)) < DateTime.Now)
                {
                    Console.WriteLine(nav.OuterXml);
                    continue;
                }

                var element = new AddressElement();

                if (!long.TryParse(nav.GetAttribute("OBJECTID", string.Empty), out var id))
                    throw new Exception("Can't get OBJECTID");

                if (!int.TryParse(nav.GetAttribute("ISACTIVE", string.Empty), out var isactive))
                    throw new Exception("Can't get ISACTIVE");

                if (!int.TryParse(nav.GetAttribute("ISACTUAL", string.Empty), out var isactual))
                    throw new Exception("Can't get ISACTUAL");

                if (int.TryParse(nav.GetAttribute("HOUSETYPE", string.Empty), out var type))
                {
                    element.TypeId = type;
                }

                if (postIndexes != null)
                {
                    if (postIndexes.TryGetValue(id, out var postIndex))
                    {
                        element.PostIndex = postIndex;
                    }
                }

                element.Name = nav.GetAttribute("HOUSENUM", string.Empty);

                var addnum1 = nav.GetAttribute("ADDNUM1", string.Empty);
                if (!string.IsNullOrEmpty(addnum1))
                {
                    var addtype1num = int.Parse(nav.GetAttribute("ADDTYPE1", string.Empty));
                    // With a known ADDTYPE1, HOUSENUM "12", short name "k" and ADDNUM1 "2" give
                    // "12 k 2"; with an unknown type the number is appended directly, giving
                    // "122". ADDTYPE1 must parse whenever ADDNUM1 is set.
                    element.Name = $"{element.Name}{(!addTypes.ContainsKey(addtype1num) ? addnum1 ?? "" : $" {addTypes[addtype1num].ShortName} {addnum1}")}";
                }

                var addnum2 = nav.GetAttribute("ADDNUM2", string.Empty);
                if (!string.IsNullOrEmpty(addnum2))
                {
                    var addtype2num = int.Parse(nav.GetAttribute("ADDTYPE2", string.Empty));
                    // The second part is appended after the first in the same way, using ADDTYPE2.
                    element.Name = $"{element.Name}{(!addTypes.ContainsKey(addtype2num) ? addnum2 ?? "" : $" {addTypes[addtype2num].ShortName} {addnum2}")}";
                }

                element.ObjectId = id;
                element.ObjectGUID = nav.GetAttribute("OBJECTGUID", string.Empty);

                element.IsActive = isactive == 1;
                element.IsActual = isactual == 1;

                report.Add(element);

                if (!dic.ContainsKey(element.ObjectId))
                {
                    dic.Add(element.ObjectId, addressObjType);
                }
            }

            return report;
        }

        /// <summary>
        /// Maps house object ids to the VALUE of PARAM elements with TYPEID 5 whose ENDDATE is
        /// still ahead; when an id appears more than once, the first such value in document order
        /// is kept. Throws if the region has no parameters entry.
        /// </summary>
        private Dictionary<long, string> ParsePostIndexes(ZipArchive zip, string region)
        {
            var entry = zip.Entries.FirstOrDefault(x => x.FullName.StartsWith($"{region}/AS_HOUSES_PARAMS"));

            if (entry == null)
                throw new Exception($"Can't find file {region}/AS_HOUSES_PARAMS");

            var report = new Dictionary<long, string>();

            var xml = new XPathDocument(entry.Open());
            var navigator = xml.CreateNavigator();
            var nodes = navigator.Select($"//PARAM[@TYPEID=5]");

            foreach (XPathNavigator nav in nodes)
            {
                var objectId = long.Parse(nav.GetAttribute("OBJECTID", string.Empty));
                var value = nav.GetAttribute("VALUE", string.Empty);

                if (DateTime.Parse(nav.GetAttribute("ENDDATE", string.Empty)) > DateTime.UtcNow)
                {
                    if (!report.ContainsKey(objectId))
                    {
                        report.Add(objectId, value);
                    }
                }
            }

            return report;
        }

        /// <summary>
        /// Creates or overwrites the file and writes one line per element. string.Join on a single
        /// string returns it unchanged, so map alone sets the line format.
        /// </summary>
        private void CsvExport<T>(string fileName, List<T> elements, Func<T, string> map)
        {
            using (var file = new StreamWriter(fileName))
            {
                for (var i = 0; i < elements.Count; i++)
                {
                    var type = elements[i];

                    var line = string.Join(";", map(type));
                    file.WriteLine($"{line}");
                }
            }
        }

        public void Dispose()
        {

        }
    }
}
