/*
 * Turns an uploaded avatar image into four PNG renditions plus the untouched source in persistent
 * file storage, records their paths as JSON in one avatar row, and links that row to every entity
 * in the request. UploadCompressedImage rewinds the shared upload stream and resizes it through
 * CompressImage, so each rendition and the final source save read the same stream from its start.
 * DeleteAvatar reverses this: it removes each avatar's stored files once, clears entity references
 * and relations, and then deletes the avatar rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.V2.Users;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Avatars;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.FileStorages;
using TORTELIO.Storage.Server.Services.Users;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;
using static TORTELIO.Storage.Server.Contracts.Helpers.Extensions;

namespace TORTELIO.Storage.Server.Processing.Services
{
	public sealed class AvatarUploadService : IAvatarUploadService
	{
		private readonly IPersistFileStorageService _persistFileStorageService;
		private readonly IAvatarsRepository _avatarsRepository;
		private readonly IUserService _userService;
		private readonly IContactRepository _contactRepository;
		private readonly ILogger _logger;

		public AvatarUploadService(IPersistFileStorageService persistFileStorageService,
			IAvatarsRepository avatarsRepository,
			IUserService userService,
			IContactRepository contactRepository, ILoggerFactory loggerFactory)
		{
			_logger = loggerFactory.CreateLogger<AvatarUploadService>();

			_persistFileStorageService = persistFileStorageService;
			_avatarsRepository = avatarsRepository;
			_userService = userService;
			_contactRepository = contactRepository;
		}

		/// <summary>
		/// Example: ExtId "abc" with width 512 gives "abc_512"; width 0 leaves "abc".
		/// </summary>
		private string GetExternalId(PersistAvatarEntity avatarEntity, int imageWidth = 0)
		{
			var externalId = avatarEntity.ExtId;

			if (imageWidth != 0)
			{
				externalId += string.Format("_{0}", imageWidth);
			}

			return externalId;
		}

		private string UploadCompressedImage(PersistAvatarEntity avatarEntity, int newSize, Stream stream)
		{
			// Image.Load reads through the stream, so it is rewound before each rendition.
			stream.Position = 0;
			var newSizeStream = CompressImage(newSize, stream);
			if (newSizeStream == null)
			{
				// An empty path marks a failed rendition; UploadAvatar treats an empty 1024 path
				// as failure, and DeleteAvatar skips empty paths.
				return "";
			}
			var id = GetExternalId(avatarEntity, newSize);
			newSizeStream.Position = 0;
			var path = _persistFileStorageService.SaveByInternalId(id, newSizeStream, FileStorageConsts.Avatar);

			_logger.LogInformation($"Persisted to fs: externalId:{id};{newSizeStream.Length}");

			return path;
		}
		
		/// <summary>
		/// Returns the new avatar id, or 0 when there are no entities or the 1024 rendition fails;
		/// in both of those cases nothing is saved.
		/// </summary>
		public long UploadAvatar(AvatarUpdateData file)
		{
			if (!file.Entities.FastAny())
			{
				return 0;
			}
			// The first entity names the renditions and becomes the owner of the avatar row; all
			// entities are linked further down.
			var avatarEntity = file.Entities.First();
			var stream = file.FileStream;
			var originalId = file.OriginalFileStorageId;

			_logger.LogInformation($"Start avatar processing ExtId:{avatarEntity.ExtId};OriginalFileStorageId:{file.OriginalFileStorageId};{stream.Position}=>{stream.Length}");

			var pic1024 = UploadCompressedImage(avatarEntity,1024, stream);

			if (string.IsNullOrEmpty(pic1024))
			{
				return 0;
			}

			var pic512 = UploadCompressedImage(avatarEntity, 512, stream);
			var pic144 = UploadCompressedImage(avatarEntity, 144, stream);
			var pic96 = UploadCompressedImage(avatarEntity, 96, stream);
		

			// The source is saved after the renditions, from the start of the upload stream.
			stream.Position = 0;
			// The source is stored under originalId through Save, whereas the renditions use
			// SaveByInternalId with ids derived from ExtId.
			var picSrc = _persistFileStorageService.Save(originalId, stream, FileStorageConsts.Avatar);

			var json = JsonConvert.SerializeObject(new ImageJsonType()
			{
				PicSource = picSrc,
				Pic1024 = pic1024,
				Pic512 = pic512,
				Pic144 = pic144,
				Pic96 = pic96
			});

			var avatarId = _avatarsRepository.Add(new AvatarsData()
			{
				EntityId = avatarEntity.Id,
				Type = avatarEntity.Type,
				FileName = file.FileName,
				ExternalId = originalId,
				FileSize = file.ContentLength,
				MimeType = file.MimeType,
				Json = json
			});

			// Only User and Contacts entities get their avatar reference updated; every entity,
			// whatever its type, gets a relation row.
			foreach (var entity in file.Entities)
			{
				if (entity.Type == AvatarType.User)
				{
					_userService.UpdateAvatar(entity.Id, avatarId);
				}else
				if (entity.Type == AvatarType.Contacts)
				{
					_contactRepository.UpdateAvatar(entity.Id, avatarId);
				}

				_avatarsRepository.AddRelation(new AvatarsDataRelation()
				{
					Type = entity.Type,
					EntityId = entity.Id,
					AvatarId = avatarId
				});
			}

			_logger.LogInformation("End avatar processing ExtId:" + avatarEntity.ExtId + ";OriginalFileStorageId:" +
			                        file.OriginalFileStorageId);
			return avatarId;
		}

		public void DeleteAvatar(IEnumerable<PersistAvatarEntity> entities)
		{
			// Keyed by avatar id, so an avatar shared by several entities has its files deleted
			// and its row queued only once.
			var avatarInfoDictionary = new Dictionary<long, Contracts.V2.Users.AvatarEntity>();

			foreach (var entity in entities)
			{
				var avatars = _avatarsRepository.GetEntities(entity.Id, entity.Type);

				foreach (var avatarEntity in avatars)
				{
					if (avatarInfoDictionary.ContainsKey(avatarEntity.Id))
					{
						continue;
					}
					var data = JsonConvert.DeserializeObject<ImageJsonType>(avatarEntity.Json);

					if(!string.IsNullOrEmpty(data.Pic96)) _persistFileStorageService.Delete(data.Pic96, FileStorageConsts.Avatar);
					if(!string.IsNullOrEmpty(data.Pic144)) _persistFileStorageService.Delete(data.Pic144, FileStorageConsts.Avatar);
					if(!string.IsNullOrEmpty(data.Pic512)) _persistFileStorageService.Delete(data.Pic512, FileStorageConsts.Avatar);
					if(!string.IsNullOrEmpty(data.Pic1024)) _persistFileStorageService.Delete(data.Pic1024, FileStorageConsts.Avatar);
					if(!string.IsNullOrEmpty(data.PicSource)) _persistFileStorageService.Delete(data.PicSource, FileStorageConsts.Avatar);
					avatarInfoDictionary.Add(avatarEntity.Id, avatarEntity);
				}

				if (entity.Type == AvatarType.User)
				{
					_userService.UpdateAvatar(entity.Id, null);
				}
				
				if (entity.Type == AvatarType.Contacts)
				{
					_contactRepository.UpdateAvatar(entity.Id, null);
				}

				_avatarsRepository.DeleteRelation(entity);
			}
			
			// Avatar rows are deleted last, after each entity's relations to them have been
			// removed.
			_avatarsRepository.DeleteAvatars(avatarInfoDictionary.Select(x=>x.Key));
		}

		private Stream CompressImage(int newSize, Stream contentStream)
		{
			Stream outputStream = null;
			try
			{
				using (var source = Image.Load(contentStream))
				{
					int sourceWidth = source.Width;
					int sourceHeight = source.Height;

					// Scales by the longer side. For a target of 1024, a 2000x1000 source gives
					// 0.512 and a 1024x512 result, while a 500x250 source gives 2.048 and is
					// enlarged to 1024x512.
					float nPercent = (float)newSize / (sourceWidth > sourceHeight ? sourceWidth : sourceHeight);

					var destWidth = (int)(nPercent * sourceWidth);
					var destHeight = (int)(nPercent * sourceHeight);

					using (var dest = source.Clone(x => x.Resize(destWidth, destHeight, true)))
					{
						outputStream = new MemoryStream();
						dest.SaveAsPng(outputStream);
					}
				}
			}
			catch (Exception e)
			{
				// Any load or resize error is logged and reported as null, which
				// UploadCompressedImage turns into an empty path.
				_logger.LogError(e, e.Message);
				if (outputStream != null)
				{
					outputStream.Dispose();
					outputStream = null;
				}
			}

			return outputStream;
		}
	}
}
