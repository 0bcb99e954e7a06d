/*
 * Copies users, roles, calendars with their events, calendar shares, mailboxes and folder and file
 * metadata from a community-server source into this system. Handle records task progress around
 * Process. Process exports roles, then each user, keeping two maps of the users that succeeded;
 * later steps skip users missing from them. Calendars exported here are collected by source id,
 * and only these take part in sharing. The message flags can stop the run after users or skip the
 * calendar and mail steps. Users are then grouped by tenant, and for each one its folders are
 * exported and a message listing its folders and files is published on the bus.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bralanor.Msa.Common.Settings;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Dal.Export.CommunityServer.Entities;
using TORTELIO.Storage.Server.Dal.Import;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.ExportUsers;
using TORTELIO.Storage.Server.Contracts.Messages;
using System.Threading.Tasks;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Events;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Dal.Calendars;
using Calendar = TORTELIO.Storage.Server.Dal.Calendars.Calendar;
using TORTELIO.Storage.Server.Services.Events;
using TORTELIO.Storage.Server.Services.Events.Entities;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using Bralanor.Msa.RabbitMq.Core.Interfaces;

namespace TORTELIO.Storage.Server.Processing.Handlers.ImportUsers
{
	public sealed class ExportDataFromCsMessageHandler : IMessageHandler<ExportDataFromCsMessage>
	{
		readonly ICommunityServerRepository _communityServerRepository;
		readonly ISettings _settings;
		readonly ICalendarService _calendarService;
		readonly ITaskRepository _taskRepository;
		readonly IAccessRightsService _accessRightsService;
		readonly IExportUsersService _exportUsersService;
		readonly ICalendarRepository _calendarRepository;
		readonly IEventService _eventService;
		readonly IBusManager _busManager;
		readonly ILogger _logger;

		/// <summary>
		/// Read from the settings attribute "folder", defaulting to "Files"; it is the root under
		/// which tenant paths are built.
		/// </summary>
		readonly string _fileFolder;
		/// <summary>
		/// Read from the settings attribute "customer", defaulting to 1. It is used for role and
		/// user export, and as the tenant of users whose tenant is 0.
		/// </summary>
		readonly int _customerId;

		public ExportDataFromCsMessageHandler(
			ICommunityServerRepository communityServerRepository, ISettings settings,
			ICalendarService calendarService, ITaskRepository taskRepository,
			IAccessRightsService accessRightsService, IExportUsersService exportUsersService,
			ICalendarRepository calendarRepository, IEventService eventService,
			ILoggerFactory loggerFactory, Bralanor.Msa.RabbitMq.Core.Interfaces.ISingleRmqBus bus)
		{
			_communityServerRepository = communityServerRepository;
			_settings = settings;
			_calendarService = calendarService;
			_taskRepository = taskRepository;
			_accessRightsService = accessRightsService;
			_exportUsersService = exportUsersService;
			_calendarRepository = calendarRepository;
			_eventService = eventService;

			_logger = loggerFactory.CreateLogger<ExportDataFromCsMessageHandler>();

			_busManager = bus;

			_fileFolder = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "folder", "Files");
			_customerId = MessageHandlerSettingsHelper.GetAttIntValue(_settings, "customer", 1);
		}


		/// <summary>
		/// The task is optional. If it exists it is marked InProgress before work starts. It is
		/// marked Error and the exception is rethrown if Process fails, and it is marked Completed
		/// only when Process returns normally.
		/// </summary>
		public void Handle(ExportDataFromCsMessage message)
		{
			var task = _taskRepository.Get(message.TaskId);
			if (task != null)
			{
				task.Status = UserTaskStatus.InProgress;
				_taskRepository.Save(task);
			}

			try
			{
				Process(message);
			}
			catch (Exception ex)
			{
				if (task != null)
				{
					task.Status = UserTaskStatus.Error;
					_taskRepository.Save(task);
				}

				_logger.LogError(ex.Message, ex);
				throw;
			}

			if (task != null)
			{
				task.Status = UserTaskStatus.Completed;
				_taskRepository.Save(task);
			}
		}

		public void Process(ExportDataFromCsMessage message)
		{

			_logger.LogInformation(
				$"{message.Guid};CsUserId:{message.CsUserId};CalendarOnly:{message.CalendarOnly};OnlyFiles:{message.OnlyFiles};folder:{_fileFolder}");

			// When CsUserId is set, the full list is replaced by that user's records.
			var users = _communityServerRepository.GetUserInfoAll();
			if (!string.IsNullOrEmpty(message.CsUserId))
			{
				users = _communityServerRepository.GetUserInfoByUser(message.CsUserId);
			}

			_logger.LogInformation($"{message.Guid};count:{users.Count};folder:{_fileFolder}");
			var calendars = new Dictionary<int, Calendar>();
			// Only users whose export succeeds are added to either map. userDict is keyed by the
			// source record and userDictById by ExternalId, which later resolves file creators.
			var userDict = new Dictionary<ExportUserInfo, User>(users.Count);
			var userDictById = new Dictionary<string, User>(users.Count);

			_exportUsersService.ExportRoles(_customerId);
			 
			foreach (var userExportInfo in users)
			{
				// A failure for one user, including its roles or calendars, is logged and the loop
				// moves on. That user may then be missing from the maps.
				try
				{
					var exportUserInfo = UserExportData.MapUser(userExportInfo);
					var user = _exportUsersService.ExportUser(exportUserInfo, _customerId);
					if (!message.OnlyFiles)
					{
						_exportUsersService.ExportUserRoles(user);
					}

					userDict[userExportInfo] = user;
					userDictById[userExportInfo.ExternalId] = user;
					if (!message.OnlyFiles)
					{
						ExportCalendars(userExportInfo, user, calendars);
					}
					
				}
				catch (Exception exception)
				{
					_logger.LogError(exception, "Calendar:" +
												userExportInfo.Email + ";ExternalId:" +
												userExportInfo.ExternalId + ";" +
												exception.Message);
				}
			}

			// Returning here also skips sharing, mail export and the whole file step.
			if (message.CalendarOnly || message.OnlyUsers)
			{
				return;
			}

			// Sharing is applied only when all users were requested. calendars holds only
			// calendars exported in this run, so shares of other calendars are skipped.
			if (!message.OnlyFiles && string.IsNullOrEmpty(message.CsUserId))
			{
				CalendarRigths(users, userDict, calendars);
			}

			if (!message.OnlyFiles)
			{
				EmailExport(users, userDict);
			}

			var messages = new ConcurrentBag<string>();

			var folders = _communityServerRepository.GetAllFolders();
			var tree = _exportUsersService.GetFolderTree(folders);

			// Files are grouped by FolderId once. Each user's folders then look up their group by
			// key.
			var allFiles = _communityServerRepository.GetFileInfoAll().GroupBy(x => x.FolderId).ToArray();

			// Tenant groups run in parallel and the users within a group run one after another.
			// messages is a ConcurrentBag because all groups add to it, and its count serves as
			// progress in the logs.
			Parallel.ForEach(users.GroupBy(x => x.Tenant), groups =>
			{
				var sourceFolder = _fileFolder;
				var tenant = groups.Key;
				if (tenant == 0)
				{
					tenant = _customerId;
				}

				// The low six digits of the tenant become three two-digit folders. For 1234567: t3
				// = 67, t2 = 4567 / 100 = 45, t1 = 234567 / 10000 = 23, giving 23/45/67. Higher
				// digits are dropped.
				var t3 = tenant % 100;
				var t2 = tenant % 10000 / 100;
				var t1 = tenant % 1000000 / 10000;
				var filepath = Path.Combine($"{t1:00}", $"{t2:00}", $"{t3:00}");
				var path = Path.Combine(sourceFolder, filepath);

				foreach (var user in groups)
				{
					// Copies of the tree nodes this user should receive, built by
					// GetFolderExportDatas.
					var folders = GetFolderExportDatas(tree, user);

					var exportUserInfo = UserExportData.MapUser(user);
					var files = new List<ExportFileInfo>(100);
					foreach (var folder in folders)
					{
						var fileInfos = allFiles.FirstOrDefault(x => x.Key == folder.Id);
						if (fileInfos != null)
						{
							foreach (var fileInfo in fileInfos)
							{
								// When the file's creator was exported in this run, UserId is set
								// to the new user's Id. Otherwise the file keeps its current
								// UserId.
								if (userDictById.ContainsKey(fileInfo.CreateBy))
								{
									fileInfo.UserId = userDictById[fileInfo.CreateBy].Id;
								}

								files.Add(fileInfo);
							}
						}
					}

					_logger.LogInformation(
						$"Start export folders for user:{user.Email};{user.ExternalId};folders:{folders.Count};{files.Count}; Processed {messages.Count} from {users.Count}");

					_exportUsersService.ExportOnlyFoldersUser(exportUserInfo, folders, tenant);

					// This runs after ExportOnlyFoldersUser, so that call still sees the children.
					// The published folders have ClearChildren applied.
					foreach (var folderExportData in folders)
					{
						folderExportData.ClearChildren();
					}

					var importDataWithFiles = new ImportDataWithFilesFromCsToCdMessage
					{
						CustomerId = tenant,
						userInfo = user,
						FoldersInfo = folders,
						FilesInfo = files,
						Path = path,
						OnlyFiles = message.OnlyFiles
					};
					_busManager.Publish(importDataWithFiles);
					messages.Add(user.ExternalId);
					_logger.LogInformation(
						$"Send export folders for user:{user.Email};{user.ExternalId};folders:{folders.Count};{files.Count}; Processed {messages.Count} from {users.Count}");
				}
			});

			_logger.LogInformation($"Export process end {messages.Count}");
		}

		/// <summary>
		/// Scans every tree node. A node created by the user is added as a copy. A node of
		/// FolderType 6 or 1 that the user did not create is added too, after copies of its direct
		/// children that the user did create. All other nodes are left out.
		/// </summary>
		static List<FolderExportData> GetFolderExportDatas(
			Dictionary<long, FolderExportData> tree,
			ExportUserInfo user)
		{
			var folders = new List<FolderExportData>(100);

			foreach (var node in tree.Values)
			{
				if (node.CreateBy == user.ExternalId)
				{
					folders.Add(node.CloneLite());
				} 
				else if (node.FolderType == 6 || node.FolderType == 1)
				{
					var fileFolder = node.CloneLite();
					foreach (var child in node.Children)
					{
						if (child.CreateBy == user.ExternalId)
						{
							folders.Add(child.CloneLite());
						}
					}

					folders.Add(fileFolder);
				}
			}

			return folders;
		}

		/// <summary>
		/// Handles up to 10 users at once. Users absent from userDict are skipped. The source mail
		/// record whose Address equals the user's Email is exported. If none matches or the address
		/// is empty, a warning is logged. Per-user exceptions are logged and not rethrown.
		/// </summary>
		void EmailExport(List<ExportUserInfo> users, Dictionary<ExportUserInfo, User> userDict)
		{
			var options = new ParallelOptions() { MaxDegreeOfParallelism = 10};
			Parallel.ForEach(users, options, exportUserInfo =>
			{
				try
				{
					if (!userDict.ContainsKey(exportUserInfo))
					{
						return;
					}

					var user = userDict[exportUserInfo];

					var email = _communityServerRepository.GetEmail(exportUserInfo.ExternalId).FirstOrDefault(x=>x.Address == exportUserInfo.Email);
					if (!string.IsNullOrEmpty(email?.Address)) 
					{
						_exportUsersService.ExportUserMails(user, email);
					}
					else
					{
						_logger.LogWarning("Error export email:" + exportUserInfo.Name + ";" + exportUserInfo.ExternalId);
					}

				}
				catch (Exception exception)
				{
					_logger.LogError(exception, "Email:" + exportUserInfo.Email + ";ExternalId:" + exportUserInfo.ExternalId + ";" +
												exception.Message);
				}
			});
		}

		/// <summary>
		/// For each exported user, reads the ids of calendars shared with them and ignores ids not
		/// exported in this run. It grants the user ReadWrite on each remaining calendar unless the
		/// user already owns it, passing the owner's id as the last argument.
		/// </summary>
		void CalendarRigths(List<ExportUserInfo> users, Dictionary<ExportUserInfo, User> userDict, Dictionary<int, Calendar> items)
		{
			foreach (var userInfo in users)
			{
				if (!userDict.ContainsKey(userInfo))
				{
					continue;
				}

				var user = userDict[userInfo];
				var ids = _communityServerRepository.GetSharedCalendars(userInfo.ExternalId);
				foreach (var id in ids)
				{
					if (!items.ContainsKey(id))
					{
						continue;
					}

					var calendar = items[id];
					if (user.Id != calendar.OwnerId)
					{
						_accessRightsService.AddUsers(new List<long> { calendar.Id }, new List<long> { user.Id },
							EntityTypes.Calendar, AccessType.ReadWrite, calendar.OwnerId);
					}
				}
			}
		}

		/// <summary>
		/// Each source calendar is matched to a target calendar of the same user by name. A match
		/// is cleared and recoloured; otherwise a new calendar is created. Its events are then
		/// saved, and items maps the source calendar id to the target calendar for CalendarRigths.
		/// </summary>
		void ExportCalendars(ExportUserInfo exportUserInfo, User user, Dictionary<int, Calendar> items)
		{
			var calendars = _communityServerRepository.GetCalendars(exportUserInfo.ExternalId);
			var calendarsEntities = _calendarRepository.GetByUserIds(new List<long> { user.Id });
			// Ordering by source Id makes the type choice below deterministic. If the user had no
			// calendars yet, the first new one becomes Main and later ones become User.
			foreach (var calendar in calendars.OrderBy(x => x.Id).ToList())
			{
				// Calendars created earlier in this loop were added to calendarsEntities, so a
				// later source calendar with the same name reuses that one.
				var found = calendarsEntities.FirstOrDefault(x => x.Name == calendar.Name);
				var events = _communityServerRepository.GetEvents(calendar.Id);

				_logger.LogInformation(
					$"Export Calendar {calendar.Name} for user {user.Id};{user.Email}; Events:{events.Count}");

				if (found == null)
				{
					found = new Calendar
					{
						BackColor = GetHexColor(calendar.BackColor),
						Color = GetHexColor(calendar.TextColor),
						CustomerId = user.CustomerId,
						Name = calendar.Name,
						ShortName = calendar.Name,
						Type = calendarsEntities.FastAny() ? CalendarType.User : CalendarType.Main,
						Status = CalendarStatus.Active,
						OwnerId = user.Id,
						ViewPeriod = CalendarViewPeriod.Day,
					};
					_calendarRepository.Save(found);
					calendarsEntities.Add(found);
				}
				else
				{
					// The existing calendar is cleared before its events are saved again, and
					// ExportEvents always uses EventSaveType.Create.
					_calendarService.Clear(_calendarService.GetByIds(new[] { found.Id }).First(), user);
					found.BackColor = GetHexColor(calendar.BackColor);
					found.Color = GetHexColor(calendar.TextColor);
					_calendarRepository.Save(found);
				} 
				ExportEvents(user, events, found);

				items[calendar.Id] = found;

			}
		}

		/// <summary>
		/// Saves up to 10 events at once. Duration is end minus start in seconds, for example 09:00
		/// to 10:30 gives 5400. An all-day event is always 86400 seconds, whatever its dates.
		/// </summary>
		void ExportEvents(User user, List<ExportEvent> events, Calendar found)
		{
			var options = new ParallelOptions() { MaxDegreeOfParallelism = 10 };
			Parallel.ForEach(events, options, @event =>
			{
				long duration = (long)(@event.EndDate - @event.StartDate).TotalSeconds;
				if (@event.AllDayLong)
				{
					duration = 24 * 60 * 60;
				}

				EventRecurringType eventRecurringType = GetEventRecurringType(@event, out var recurring);

				var request = new SaveEventRequest
				{
					User = user,
					SaveType = EventSaveType.Create,
					Event = new Event
					{
						Details = new EventDetail
						{
							OwnerId = user.Id,
							CalendarId = found.Id,
							Description = @event.Description,
							Name = @event.Name,
							ExternalId = @event.Id.ToString(),
							DurationInSeconds = duration,
							Type = eventRecurringType,
							Recurring = recurring
						},
						Date = @event.StartDate
					}
				};

				_eventService.Save(request);
			});
		}

		/// <summary>
		/// Tried by TryParseExact for the until value. That value is upper-cased first so that a
		/// lowercase 't' or 'z' still matches forms such as yyyyMMdd'T'HHmmssK.
		/// </summary>
		private static readonly string[] _dateTimeFormats =
			{"o", "yyyyMMdd'T'HHmmssK", "yyyyMMdd", "yyyy'-'MM'-'dd'T'HH'-'mm'-'ss'.'fffffffK", "yyyy'-'MM'-'dd'T'HH'-'mm'-'ss'.'fffK", "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffK", "yyyy'-'MM'-'dd'T'HH'-'mm'-'ssK", "yyyy'-'MM'-'dd'T'HH':'mm':'ssK", "yyyy'-'MM'-'dd" };

		/// <summary>
		/// Reads Rrule as ';'-separated key=value parts. Keys and values match only in lowercase,
		/// and unknown keys or values and parts without '=' are ignored. For example,
		/// "freq=weekly;interval=2;byday=mo,we" gives Weekly with Interval 2, DayOfWeek
		/// Monday|Wednesday and Count null. A non-numeric interval or count throws from int.Parse,
		/// and an unparsable until is ignored.
		/// </summary>
		private static EventRecurringType GetEventRecurringType(ExportEvent @event, out EventRecurring recurring)
		{
			EventRecurringType eventRecurringType = EventRecurringType.None;
			int interval = 1;
			int? frequency = null;
			DateTime? until = null;
			DaysOfWeek? dayOfWeek = null;
			if (!string.IsNullOrEmpty(@event.Rrule))
			{

				var split = @event.Rrule.Split(";");
				foreach (var s in split)
				{
					var split2 = s.Split("=");
					if (split2.Length > 1)
					{
						switch (split2[0])
						{
							case "freq":
								switch (split2[1])
								{
									case "daily":
										eventRecurringType = EventRecurringType.Daily;
										break;
									case "weekly":
										eventRecurringType = EventRecurringType.Weekly;
										break;
									case "monthly":
										eventRecurringType = EventRecurringType.Monthly;
										break;
									case "yearly":
										eventRecurringType = EventRecurringType.Yearly;
										break;
								}

								break;
							case "interval":
								interval = int.Parse(split2[1]);
								break;
							case "count":
								frequency = int.Parse(split2[1]);
								break;
							case "until":
								if (DateTime.TryParseExact(split2[1].ToUpper(), _dateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var parsedUntil)) 
								{
									until = parsedUntil;
								}
								break;
							case "byday":
								var split3 = split2[1].Split(",");
								for (var i = 0; i < split3.Length; i++)
								{
									switch (split3[i])
									{
										case "su":
											dayOfWeek = SetDayOfWeek(dayOfWeek, DaysOfWeek.Sunday);
											break;
										case "mo":
											dayOfWeek = SetDayOfWeek(dayOfWeek, DaysOfWeek.Monday);
											break;
										case "tu":
											dayOfWeek = SetDayOfWeek(dayOfWeek, DaysOfWeek.Tuesday);
											break;
										case "we":
											dayOfWeek = SetDayOfWeek(dayOfWeek, DaysOfWeek.Wednesday);
											break;
										case "th":
											dayOfWeek = SetDayOfWeek(dayOfWeek, DaysOfWeek.Thursday);
											break;
										case "fr":
											dayOfWeek = SetDayOfWeek(dayOfWeek, DaysOfWeek.Friday);
											break;
										case "sa":
											dayOfWeek = SetDayOfWeek(dayOfWeek, DaysOfWeek.Saturday);
											break;
									}
								}

								break;
						}
					}
				}
			}

			// Without a recognised freq, recurring stays null even if other keys were read.
			recurring = null;
			if (eventRecurringType != EventRecurringType.None)
			{
				recurring = new EventRecurring();
				if (dayOfWeek.HasValue)
				{
					recurring.DayOfWeek = dayOfWeek.Value;
				}

				recurring.Count = frequency;
				recurring.StartDate = @event.StartDate;
				recurring.Interval = interval;
				// Without until, the series ends 100 years after the start. The time of day always
				// comes from the start, and Yearly also takes the month and day from it.
				recurring.EndDate = until ?? @event.StartDate.AddYears(100);
				recurring.Hours = @event.StartDate.Hour;
				recurring.Minutes = @event.StartDate.Minute;
				recurring.Seconds = @event.StartDate.Second;
				if (eventRecurringType == EventRecurringType.Yearly)
				{
					recurring.MonthNumber = @event.StartDate.Month;
					recurring.DayNumber = @event.StartDate.Day;
				}
			}

			return eventRecurringType;
		}

		/// <summary>
		/// Combines the days with a bitwise OR; the first day seen starts the value.
		/// </summary>
		private static DaysOfWeek? SetDayOfWeek(DaysOfWeek? dayOfWeek, DaysOfWeek daysOfWeek)
		{
			if (dayOfWeek.HasValue)
			{
				dayOfWeek = dayOfWeek.Value | daysOfWeek;
			}
			else
			{
				dayOfWeek = daysOfWeek;
			}

			return dayOfWeek;
		}

		/// <summary>
		/// Returns the input unchanged unless it starts with "rgb" in any case. For example,
		/// "rgb(255, 128, 0)" becomes "#FF8000". With missing or misplaced parentheses, or fewer
		/// than three parts, the input is returned as is. For "rgba(...)" only the first three
		/// parts are used. Parts above 255 give more than two hex digits, and non-numeric parts
		/// throw.
		/// </summary>
		private static string GetHexColor(string backColor)
		{
			var value = backColor.ToLower();
			if (!value.StartsWith("rgb"))
			{
				return backColor;
			}
            
			value = value.Trim(' ');
            
			var index = value.Trim(' ').IndexOf("(");
			var index2 = value.IndexOf(")");
			if (index <= 0 || index2 <= index)
			{
				return backColor;
			}
			
			value = value.Substring(index + 1, index2 - index - 1);
			var split = value.Split(new [] { ",", " " }, StringSplitOptions.RemoveEmptyEntries);
			if (split.Length > 2)
			{
				backColor = "#" + int.Parse(split[0]).ToString("X2") + int.Parse(split[1]).ToString("X2") +
				            int.Parse(split[2]).ToString("X2");
			}

			return backColor;
		}
	}
}
