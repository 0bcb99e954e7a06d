/*
 * Prepares a local work folder for synchronisation and reads its stored configuration.
 * StartFromServer first calls Init, which creates the work folder and a hidden subfolder when
 * either is missing, then reads configure.json from that subfolder if it exists.
 */
using System.IO;

namespace TORTELIO.Storage.Server.Services.Impl.Syncronizations
{
	public sealed class SyncLocalService : ISyncLocalService
	{
		private readonly string _fileName = "configure.json";
		private readonly string _hiddenFolderName = "hidden";
		public void StartFromServer(SyncLocalRequest request)
		{
			var configFilePath = Path.Combine(Init(request), _fileName);
			var content = string.Empty;
			if (File.Exists(configFilePath))
			{
				content = File.ReadAllText(configFilePath);
			}
		}
		
		private string Init(SyncLocalRequest request)
		{
			if (!Directory.Exists(request.WorkFolder))
			{
				Directory.CreateDirectory(request.WorkFolder);
			}
			var hiddenFolder = Path.Combine(request.WorkFolder, _hiddenFolderName);
			if (!Directory.Exists(hiddenFolder))
			{
				// The hidden attribute is set only when the folder is first created, so an
				// existing folder keeps its current attributes.
				Directory.CreateDirectory(hiddenFolder).Attributes =  FileAttributes.Hidden | FileAttributes.Directory;
			}

			return hiddenFolder;
		}
	}
}
