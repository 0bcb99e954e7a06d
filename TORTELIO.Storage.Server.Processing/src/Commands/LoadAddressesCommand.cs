/*
 * Loads an address reference set from a zip archive whose path comes from settings. Address and
 * house type lists are parsed from two fixed CSV entries and written straight to the repository.
 * Address, house and hierarchy CSV entries are then read line by line and published on the message
 * bus in batches of up to _batchCount records. Type lists are stored before any element batch is
 * published. All three kinds of element file share one batching pattern: fill a list, hand it to a
 * publishing callback when full, start a new list, and send any remainder at the end.
 */
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Bralanor.Msa.Common.Services.Commands;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using TORTELIO.Storage.Server.Dal.Addresses;
using Bralanor.Msa.Common.Helpers;
using System.IO;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Dal.Addresses.Entities;
using System;
using System.Collections.Generic;
using Bralanor.Msa.Common.Settings;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using TORTELIO.Storage.Server.Processing.Handlers.AddressesLoad;
using TORTELIO.Storage.Server.Contracts.Helpers;

namespace TORTELIO.Storage.Server.Processing.Commands
{
	public class LoadAddressesCommand : ICommand
	{
	    private readonly string _file;

	    private readonly IUploadAddressRepository _uploadAddressRepository;

	    private readonly IBusManager _bus;

	    private readonly ILogger _logger;

	    /// <summary>
	    /// Number of records per published message; each element or relation file is cut into
	    /// batches of this size.
	    /// </summary>
	    private readonly int _batchCount=1000;

	    public LoadAddressesCommand(ISettings settings, IUploadAddressRepository uploadAddressRepository, ISingleRmqBus bus, ILoggerFactory loggerFactory)
	    {
	        // Reads the "file" attribute from settings, defaulting to an empty string, which makes
	        // Execute return without doing anything.
	        _file = MessageHandlerSettingsHelper.GetAttStrValue(settings, "file", string.Empty);
	        _uploadAddressRepository = uploadAddressRepository;
	        _bus = bus;
	        _logger = loggerFactory.CreateLogger<LoadAddressesCommand>();
	    }

        public void Execute()
        {
            // Addresses already loaded (IsExists) are not loaded again: it logs and stops before
            // the archive is opened.
            if (_uploadAddressRepository.IsExists())
            {
                _logger.LogInformation("Not need load addresses");
                return;
            }
            if (string.IsNullOrEmpty(_file))
            {
                return;
            }

            // A path that does not exist also ends the command silently, with nothing logged.
            if (!File.Exists(_file))
            {
                return;
            }

            using (var fs = new FileStream(_file, FileMode.Open))
            {
                using (var zip = new ZipArchive(fs))
                {
                    //batch loading
                    var addrTypes = LoadAddresTypes("AddressTypes.csv", zip);
                    // Both type files are fully parsed before either is stored, so a missing or
                    // malformed entry throws before anything is written.
                    var houseTypes = LoadAddresTypes("HouseTypes.csv", zip);
                    _uploadAddressRepository.AddAddrTypes(addrTypes);
                    _uploadAddressRepository.AddHouseTypes(houseTypes);

                    //send addresses
                    var addressFiles = zip.Entries.Where(x => Regex.Match(x.Name, "Address\\d\\d.csv").Success).ToList();
                    foreach (var item in addressFiles)
                    {
                        LoadAddressElements(item, zip, (items) =>
                        {
                            _bus.Publish(new PersistAddressMessage
                            {
                                Elements = items
                            });
                        });
                    }

                    //send houses
                    var houseFiles = zip.Entries.Where(x => Regex.Match(x.Name, "Houses\\d\\d.csv").Success).ToList();
                    foreach (var item in houseFiles)
                    {
                        LoadAddressElements(item, zip, (items) =>
                        {
                            _bus.Publish(new PersistHouseMessage
                            {
                                Elements = items
                            });
                        });
                    }

                    //send hierarchies
                    var hierarchyFiles = zip.Entries.Where(x => Regex.Match(x.Name, "Hierarchy\\d\\d.csv").Success).ToList();
                    foreach (var item in hierarchyFiles)
                    {
                        LoadHierarchy(item, zip, (items) =>
                        {
                            _bus.Publish(new PersistAddressRelationMessage
                            {
                                Elements = items
                            });
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Returns one AddressType per line of the named entry, with columns id;name;level;short
        /// name separated by ';'. Every line is parsed, including the first, so the entry must have
        /// no header row. A missing entry throws, and a non-numeric id or level makes int.Parse
        /// throw, which aborts Execute.
        /// </summary>
        private List<AddressType> LoadAddresTypes(string fileName, ZipArchive zip)
        {
            var file = zip.Entries.FirstOrDefault(x => x.Name == fileName);
            if (file == null)
            {
                throw new Exception(string.Format("Archive dosn't contain file {0}", fileName));
            }
            var addrTypes = new List<AddressType>();
            using (var sr = new StreamReader(file.Open()))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    var colums = line.Split(';');
                    var objectType = new AddressType
                    {
                        Id = int.Parse(colums[0]),
                        Name = colums[1],
                        Level = int.Parse(colums[2]),
                        ShortName = colums[3]
                    };
                    addrTypes.Add(objectType);
                }
            }
            return addrTypes;
        }

        /// <summary>
        /// Parses each line as level;type id;is actual;is active;parent id;object id;name;post
        /// index. Empty level or type id become null, the booleans go through bool.Parse
        /// ("True"/"False", any case), and the ids must be valid longs or the load stops with an
        /// exception.
        /// </summary>
        private void LoadAddressElements(ZipArchiveEntry file,ZipArchive zip, Action<List<AddressElement>> send)
        {
            var items = new List<AddressElement>();

            using (var sr = new StreamReader(file.Open()))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    try
                    {
                        var colums = line.Split(';');
                        var item = new AddressElement
                        {
                            Level = string.IsNullOrEmpty(colums[0]) ? (int?) null : int.Parse(colums[0]),
                            TypeId = string.IsNullOrEmpty(colums[1]) ? (int?) null : int.Parse(colums[1]),
                            IsActual = bool.Parse(colums[2]),
                            IsActive = bool.Parse(colums[3]),
                            ParentId = long.Parse(colums[4]),
                            ObjectId = long.Parse(colums[5]),
                            Name = colums[6],
                            PostIndex = colums[7]
                        };
                        items.Add(item);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    // Example: 2500 lines give calls to send with 1000, 1000 and then 500 items;
                    // exactly 2000 lines give two calls and no trailing one, since the list is
                    // empty after the reset.
                    if (items.Count == _batchCount)
                    {
                        send(items);
                        // A new list is created instead of clearing the old one, so the list
                        // already handed to send is not changed afterwards.
                        items=new List<AddressElement>();
                    }
                }

                // Sends the last partial batch; an empty entry produces no message at all.
                if (items.FastAny())
                {
                    send(items);
                }
            }
        }

        /// <summary>
        /// Parses each line as parent id;object id;object type, batching relations the same way as
        /// LoadAddressElements. Enum.Parse accepts either an AddressObjType member name or its
        /// numeric value, and throws on anything else.
        /// </summary>
        private void LoadHierarchy(ZipArchiveEntry file, ZipArchive zip, Action<List<AddressRelation>> send)
        {
            var items = new List<AddressRelation>();

            using (var sr = new StreamReader(file.Open()))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    var colums = line.Split(';');
                    var item = new AddressRelation
                    {
                        ParentId = long.Parse(colums[0]),
                        ObjectId = long.Parse(colums[1]),
                        ObjectType = Enum.Parse<AddressObjType>(colums[2])
                    };
                    items.Add(item);
                    if (items.Count == _batchCount)
                    {
                        send(items);
                        items=new List<AddressRelation>();
                    }
                }
                
                if (items.FastAny())
                {
                    send(items);
                }
                
            }
        }

        /// <summary>
        /// Holds nothing to release; the file stream and archive are opened and closed inside
        /// Execute.
        /// </summary>
        public void Dispose()
        {
            
        }
	}
}
