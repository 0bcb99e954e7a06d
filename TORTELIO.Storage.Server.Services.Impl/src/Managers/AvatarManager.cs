/*
 * Reads avatar images for users, contacts and other entity types. The repository returns
 * AvatarEntity records whose Json names the stored file for each size, and Open picks the name for
 * the requested size and streams it from the Avatar storage of the persist file store. GetAvatar
 * hands that open stream to its caller, who disposes it. GetAvatarContacts reads each image fully
 * and returns it as Base64.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.V2.Users;
using TORTELIO.Storage.Server.Dal.Avatars;
using TORTELIO.Storage.Server.Services.FileStorages;

namespace TORTELIO.Storage.Server.Services.Impl.Managers
{
    /// <summary>
    /// Avatars as AvatarUploadService stores them: a record with the stored file of the source
    /// image and of its renditions 1024, 512, 144 and 96 (ImageJsonType in its Json).
    /// </summary>
    public class AvatarManager : IAvatarManager
    {
        private readonly IAvatarsRepository _avatarsRepository;
        private readonly IPersistFileStorageService _persistFileStorageService;

        public AvatarManager(IAvatarsRepository avatarsRepository, IPersistFileStorageService persistFileStorageService)
        {
            _avatarsRepository = avatarsRepository;
            _persistFileStorageService = persistFileStorageService;
        }

        public AvatarData GetAvatar(long id, int numPhoto)
        {
            // This overload reads user avatars.
            return GetAvatar(id, AvatarType.User, numPhoto);
        }

        /// <summary>
        /// numPhoto names the rendition by its size (1024, 512, 144, 96); any other value gives the
        /// source image. Null when the entity has no avatar.
        /// </summary>
        public AvatarData GetAvatar(long id, AvatarType type, int numPhoto)
        {
            var avatar = _avatarsRepository.GetEntity(id, type);
            if (avatar == null)
                return null;

            // The record is returned even when Open finds no file; Stream is then null.
            return new AvatarData { Avatar = avatar, Stream = Open(avatar, numPhoto) };
        }

        public IEnumerable<AvatarEntity> GetAvatarsInfo(IEnumerable<long> ids, AvatarType type = AvatarType.User)
        {
            // ToList runs the repository query now, not when the caller enumerates.
            return _avatarsRepository.GetEntities(ids, type).ToList();
        }

        /// <summary>
        /// The smallest rendition of each contact's avatar.
        /// </summary>
        public IEnumerable<AvatarData> GetAvatarContacts(IEnumerable<long> contactIds)
        {
            var result = new List<AvatarData>();
            foreach (var avatar in _avatarsRepository.GetByContact(contactIds))
            {
                // Size 96 falls back to the source image when Pic96 is empty.
                using (var stream = Open(avatar, 96))
                {
                    // Contacts whose avatar has no file are left out, so the result can have fewer
                    // entries than the records found.
                    if (stream == null)
                        continue;
                    using (var memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        result.Add(new AvatarData { Avatar = avatar, Base64 = Convert.ToBase64String(memory.ToArray()) });
                    }
                }
            }

            return result;
        }

        private Stream Open(AvatarEntity avatar, int numPhoto)
        {
            // Empty Json means no file names, so Open returns null.
            var files = string.IsNullOrEmpty(avatar.Json) ? null : JsonConvert.DeserializeObject<ImageJsonType>(avatar.Json);
            var file = numPhoto switch
            {
                1024 => files?.Pic1024,
                512 => files?.Pic512,
                144 => files?.Pic144,
                96 => files?.Pic96,
                _ => files?.PicSource
            };
            // A size whose name is empty falls back to the source. Example: 512 with an empty
            // Pic512 reads PicSource.
            if (string.IsNullOrEmpty(file))
                file = files?.PicSource;

            return string.IsNullOrEmpty(file) ? null : _persistFileStorageService.GetStream(file, FileStorageConsts.Avatar);
        }
    }
}
