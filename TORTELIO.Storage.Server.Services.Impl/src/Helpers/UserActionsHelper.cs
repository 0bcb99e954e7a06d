/*
 * Turns user action types, entity types and modules into Russian display labels, builds a
 * description of an action from its JSON payload, and builds site URLs from configured base
 * addresses. GetUserActionDesc picks a payload subtype and a formatting lambda for each action
 * type. GetDescription then looks up a template in _actionDescriptons under a key made of the type
 * name plus a language suffix, and fills it through that lambda. Short action names come from a
 * separate table, _listOfActions, keyed by the enum's numeric value. The URL helpers read SiteUrl
 * or AdminUrl from IMessageSettingsService on every call and append a path and an id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;
using TORTELIO.Storage.Server.Services.Impl.UserActions;

namespace TORTELIO.Storage.Server.Services.Impl.Helpers
{
    /// <summary>
    /// Stateless apart from the two static lookup tables below, which are built once by the type's
    /// static initialization. A duplicate key in either initializer would make Add throw there, so
    /// the whole class would fail to load.
    /// </summary>
    public static class UserActionsHelper
    {
        /// <summary>
        /// Looks the enum up by its long value in _listOfActions. Types without an entry yield an
        /// empty string rather than null, so callers can print the result directly.
        /// </summary>
        public static string UserActionTypeName(this UserActionType type)
        {
            if (_listOfActions.TryGetValue((long)type, out var name))
                return name;
            return string.Empty;
        }

        /// <summary>
        /// Returns the shared static dictionary itself, not a copy, so any change a caller makes to
        /// it also changes what UserActionTypeName returns afterwards.
        /// </summary>
        public static Dictionary<long, string> ListOfActions()
        {
            return _listOfActions;
        }

        /// <summary>
        /// Maps an entity type to a Russian display label, which AddLink descriptions use as the
        /// {0} argument. Any type not listed, including new enum members, falls to default and
        /// yields an empty string.
        /// </summary>
        public static string EntityTypeName(this EntityTypes type)
        {
            switch (type)
            {
                case EntityTypes.CalDavCalendar:
                    return "Календарь";
                case EntityTypes.Directory:
                    return "Папка";
                case EntityTypes.Document:
                    return "Документ";
                case EntityTypes.CalDavEvent:
                    return "Событик";
                case EntityTypes.File:
                    return "Файл";
                case EntityTypes.Role:
                    return "Роль";
                case EntityTypes.Project:
                    return "Проект";
                case EntityTypes.Attachment:
                    return "Вложение почты";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Maps a module to its Russian display label. Modules.None and any unlisted value both
        /// produce an empty string, so an empty result cannot tell the two apart.
        /// </summary>
        public static string ModuleName(this Modules module)
        {
            switch (module)
            {
                case Modules.None:
                    return string.Empty;
                case Modules.Mail:
                    return "Почта";
                case Modules.Calendar:
                    return "Календарь";
                case Modules.FileStorage:
                    return "Диск";
                case Modules.Admin:
                    return "Админ";
                case Modules.Graphics:
                    return "Графика";
                case Modules.Payments:
                    return "Платежи";
                case Modules.Contacts:
                    return "Контакты";
                case Modules.Commands:
                    return "Команды";
                case Modules.Projects:
                    return "Проекты";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// A null id becomes 0 through GetValueOrDefault, so a null id yields a URL ending in
        /// "/doc.html?id=0" rather than failing.
        /// </summary>
        public static string GetDocumentUrl(this IMessageSettingsService messageSettingsService, long? id)
        {
            return messageSettingsService.Get(MessageKeys.SiteUrl) + "/doc.html?id=" + id.GetValueOrDefault();
        }

        /// <summary>
        /// Same base address and null-to-0 rule as GetDocumentUrl, but uses a path segment: id 42
        /// gives SiteUrl + "/docs/42".
        /// </summary>
        public static string GetFolderUrl(this IMessageSettingsService messageSettingsService, long? id)
        {
            return messageSettingsService.Get(MessageKeys.SiteUrl) + "/docs/" + id.GetValueOrDefault();
        }

        /// <summary>
        /// Unlike the other helpers, this one is built on AdminUrl rather than SiteUrl. A null id
        /// gives "/profile/0".
        /// </summary>
        public static string GetProfileUrl(this IMessageSettingsService messageSettingsService, long? id)
        {
            return messageSettingsService.Get(MessageKeys.AdminUrl) + "/profile/" + id.GetValueOrDefault();
        }

        /// <summary>
        /// A null link returns an empty string instead of a URL, so callers need no null check
        /// before embedding the result.
        /// </summary>
        public static string GetLinkUrl(this IMessageSettingsService messageSettingsService, LinkItem link)
        {
            if (link == null)
                return string.Empty;

            // External links use a short "/link/{Uid}" path. Every other lifetime goes through
            // doc.html with the Uid and the entity id joined by an underscore, so Uid "abc" and
            // EntityId 7 give SiteUrl + "/doc.html?abc_7".
            if (link.LifeTime == LinkLifeTimeType.External)
                return messageSettingsService.Get(MessageKeys.SiteUrl) + "/link/" + link.Uid;
            else
                return $"{messageSettingsService.Get(MessageKeys.SiteUrl)}/doc.html?{link.Uid}_{link.EntityId}";
        }

        /// <summary>
        /// Follows the same pattern as GetFolderUrl, but under "/role/". A null id becomes 0.
        /// </summary>
        public static string GetRoleUrl(this IMessageSettingsService messageSettingsService, long? id)
        {
            return messageSettingsService.Get(MessageKeys.SiteUrl) + "/role/" + id.GetValueOrDefault();
        }

        /// <summary>
        /// The result is a filled template for the handled types and an empty string for types that
        /// break out or hit default. It is null when a handled type has no template in
        /// _actionDescriptons. Every call here passes null as the language, so lookups always use
        /// keys ending in a bare underscore.
        /// </summary>
        public static string GetUserActionDesc<T>(this T action, UserActionType type, string languige = null) where T : UserActionJsonBase
        {
            // Each case casts action with "as" to the payload subtype it expects. A mismatched
            // subtype yields null, and the ?. chains in most lambdas then feed null arguments,
            // which string.Format renders as empty text.
            switch (type)
            {
                case UserActionType.DeleteCalendar:
                    // The calendar name fills {0}. If the payload is not a
                    // DeleteCalendarUserActionJson, the name slot is left empty.
                    return GetDescription(action as DeleteCalendarUserActionJson, type, null, (json, template) => string.Format(template, json?.Name));
                case UserActionType.DeleteCalendarEvents:
                    break;
                case UserActionType.AddCalendarEvent:
                    break;
                case UserActionType.UpdateCalendarEvent:
                    break;
                case UserActionType.AddDocument:
                    // Prefers the stored names and falls back to the request's values. When
                    // DirectoryName is null, the directory id is printed instead, so the text
                    // reads "in folder 15" rather than showing a name.
                    return GetDescription(action as AddDocumentUserActionJson, type, null, (json, template) => 
                        string.Format(template, 
                            json?.Name ?? json?.Request?.Name,
                            json?.DirectoryName ?? json?.Request?.DirectoryId.ToString()
                        ));
                case UserActionType.AddLink:
                    // {0} is the linked entity's type label from EntityTypeName and {1} is the
                    // name. The external-link case below formats the same way but picks a
                    // different template by its type key.
                    return GetDescription(action as AddLinkUserActionJson, type, null, 
                        (json, template) => string.Format(template, json?.Link?.EntityType.EntityTypeName(), json?.Name));
                case UserActionType.AddExternalLink:
                    return GetDescription(action as AddLinkUserActionJson, type, null, 
                        (json, template) => string.Format(template, json?.Link?.EntityType.EntityTypeName(), json?.Name));
                case UserActionType.AddFavoriteContact:
                    // Contacts and documents share the AddDeleteFavoriteUserActionJson payload.
                    // Only the template chosen by type differs between the two cases.
                    return GetDescription(action as AddDeleteFavoriteUserActionJson, type, null, (json, template) => string.Format(template, json?.Entity?.Name));
                case UserActionType.AddFavoriteDocument:
                    return GetDescription(action as AddDeleteFavoriteUserActionJson, type, null, (json, template) => string.Format(template, json?.Entity?.Name));
                case UserActionType.AddCalendar:
                    break;
                case UserActionType.GetCalendarEvents:
                    break;
                case UserActionType.GetCalendars:
                    break;
                case UserActionType.UpdateCalendar:
                    break;
                case UserActionType.GetDocuments:
                    // Only the directory name is used. If Directory is null, {0} renders as an
                    // empty string.
                    return GetDescription(action as GetDocumentsUserActionJson, type, null, (json, template) => string.Format(template, json?.Directory?.Name));
                case UserActionType.GetChildItems:
                    break;
                case UserActionType.CopyDocument:
                    break;
                case UserActionType.MoveDocuments:
                    break;
                case UserActionType.AddCalendarToFolder:
                    break;
                case UserActionType.DownloadCalendar:
                    break;
                case UserActionType.UploadCalendar:
                    break;
                case UserActionType.DownloadFile:
                    return GetDescription(action as DownloadDocumentUserActionJson, type, null, (json, template) => string.Format(template, json?.Document?.Name));
                case UserActionType.UploadFile:
                    // The template has two slots, filled with the document name and the target
                    // folder name.
                    return GetDescription(action as UploadDocumentUserActionJson, type, null, (json, template) => string.Format(template, json?.Document?.Name, json?.DirectoryName));
                case UserActionType.UpdateFile:
                    break;
                case UserActionType.GetLink:
                    break;
                case UserActionType.DownloadDocumentViaLink:
                    return GetDescription(action as DownloadDocumentByLinkUserActionJson, type, null, (json, template) => string.Format(template, json?.Document?.Name));
                case UserActionType.DocumentOpenByInternalLink:
                    return GetDescription(action as DocumentOpenUserActionJson, type, null, (json, template) => string.Format(template, json?.Document?.Name));
                case UserActionType.DocumentOpenByExtersallLink:
                    return GetDescription(action as DocumentOpenUserActionJson, type, null, (json, template) => string.Format(template, json?.Document?.Name));
                case UserActionType.DocumentEdit:
                    return GetDescription(action as DocumentEditUserActionJson, type, null, (json, template) => string.Format(template, json?.DocumentName));
                case UserActionType.DocumentPublishWeb:
                    break;
                case UserActionType.DocumentUnpublishWeb:
                    break;
                case UserActionType.ShareEvents:
                    // {0} lists the shared entity names and {1} lists user names followed by role
                    // names, each joined by commas with no space. For example, users A and B plus
                    // role R give "A,B,R". Missing collections fall back to empty sequences, so
                    // the text never fails on null lists. The calendar and project cases below
                    // repeat this exact formatting.
                    return GetDescription(action as EntityShareUserActionJson, type, null,
                        (json, template) => string.Format(template,
                            string.Join(",", json?.Entities?.Select(x => x.Name) ?? Array.Empty<string>()),
                            string.Join(",", new List<string>(
                                json?.Users?.Select(x => x.Name) ?? new List<string>())
                                    .Concat(json?.Roles?.Select(x => x.Name) ?? new List<string>()))
                            ));
                case UserActionType.ShareCalendars:
                    return GetDescription(action as EntityShareUserActionJson, type, null,
                        (json, template) => string.Format(template,
                            string.Join(",", json?.Entities?.Select(x => x.Name) ?? Array.Empty<string>()),
                            string.Join(",", new List<string>(
                                json?.Users?.Select(x => x.Name) ?? new List<string>())
                                    .Concat(json?.Roles?.Select(x => x.Name) ?? new List<string>()))
                        ));
                case UserActionType.ShareProjects:
                    return GetDescription(action as EntityShareUserActionJson, type, null,
                        (json, template) => string.Format(template,
                            string.Join(",", json?.Entities?.Select(x => x.Name) ?? Array.Empty<string>()),
                            string.Join(",", new List<string>(
                                json?.Users?.Select(x => x.Name) ?? new List<string>())
                                    .Concat(json?.Roles?.Select(x => x.Name) ?? new List<string>()))
                        ));
                case UserActionType.AddNewProject:
                    break;
                case UserActionType.GetProjects:
                    break;
                case UserActionType.GetProjectById:
                    break;
                case UserActionType.UpdateProjectById:
                    break;
                case UserActionType.DeleteProjectById:
                    break;
                case UserActionType.AddProjectComment:
                    break;
                case UserActionType.GetProjectComments:
                    break;
                case UserActionType.AddEvents:
                    break;
                case UserActionType.UpdateEvents:
                    break;
                case UserActionType.UpdateProjectComment:
                    break;
                case UserActionType.DeleteProjectComment:
                    break;
                case UserActionType.DeleteDocument:
                    // When DirectoryName is null, the DirectoryId is printed in its place, the
                    // same fallback that AddDocument uses.
                    return GetDescription(action as DeleteDocumentUserActionJson, type, null,
                        (json, template) => string.Format(template, json?.Name, json?.DirectoryName ?? json?.DirectoryId.ToString()));
                case UserActionType.DeleteDirectory:
                    return GetDescription(action as DeleteDirectoryUserActionJson, type, null, (json, template) =>
                        string.Format(template, json?.Directory?.Name));
                case UserActionType.Search:
                    break;
                case UserActionType.DeleteEvents:
                    // Uses ?? string.Empty, so a missing event or missing details give an empty
                    // name rather than null.
                    return GetDescription(action as DeleteEventActionJson, type, null, (json, template) =>
                        string.Format(template, json?.Event?.Details?.Name ?? string.Empty));
                case UserActionType.GetAttachments:
                    break;
                case UserActionType.DeleteAttachment:
                    break;
                case UserActionType.GetRemovedEvents:
                    break;
                case UserActionType.GetRemovedDocument:
                    break;
                case UserActionType.MoveDocument:
                    return GetDescription(action as MoveDocumentUserActionJson, type, null,
                        (json, template) => string.Format(template, json?.OriginDocumentName, json?.OldDirectory?.Name, json?.NewDirectory.Name));
                case UserActionType.RestoreDirectory:
                    return GetDescription(action as RestoreDirectoryUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.Directory?.Name, json?.ToDirectory?.Name));
                case UserActionType.DeleteDocumentFromBasket:
                    // Name is read without ?., so the action here must be a non-null
                    // DeleteDocumentUserActionJson. Any other subtype makes the cast yield null,
                    // and the read then throws. The next case has the same requirement.
                    return GetDescription(action as DeleteDocumentUserActionJson, type, null, (json, template) => string.Format(template, json.Name));
                case UserActionType.DeleteExternalDocument:
                    return GetDescription(action as DeleteDocumentUserActionJson, type, null, (json, template) => string.Format(template, json.Name));
                // Label order in a C# switch does not affect matching, so the cases below this
                // default are still reached. Only action types with no case label at all land
                // here.
                default:
                    return string.Empty;
                // No cast is made, because the template has no placeholders and the lambda returns
                // it unchanged. The two cases that follow behave the same way.
                case UserActionType.AuthenticationSuccess:
                    return GetDescription(action, type, null, (json, template) => template);
                case UserActionType.AuthenticationFailure:
                    return GetDescription(action, type, null, (json, template) => template);
                case UserActionType.SignOut:
                    return GetDescription(action, type, null, (json, template) => template);
                case UserActionType.StorageSizeLimitAlert:
                    break;
                case UserActionType.AddDocumentChildren:
                    break;
            }

            // Reached by every case that breaks out of the switch instead of returning, so those
            // types deliberately produce no description.
            return string.Empty;
        }

        /// <summary>
        /// Resolves the template first and calls format only when one exists. A missing key returns
        /// null without running the lambda, so the lambda never sees a null template.
        /// </summary>
        private static string GetDescription<T>(T json, UserActionType type, string language, Func<T, string, string> format)
        {
            // Interpolating the enum gives its member name, not its number. A null or empty
            // language gives keys like "AddDocument_", which is the form every entry in
            // _actionDescriptons uses.
            var key = $"{type}_{language ?? string.Empty}";
            if (!_actionDescriptons.TryGetValue(key, out var name))
                return null;
            return format(json, name);
        }

        /// <summary>
        /// Composite-format templates whose {0}, {1} and {2} slots must match the arguments that
        /// GetUserActionDesc passes for that type. A template that refers to a higher index than
        /// the lambda supplies would make string.Format throw FormatException. Keys end in "_"
        /// followed by the language, which is empty for every entry here.
        /// </summary>
        private static Dictionary<string, string> _actionDescriptons = new Dictionary<string, string>
        {
            //Пользователь
            { $"{UserActionType.AuthenticationSuccess}_", "Успешная авторизация через Api" },
            { $"{UserActionType.AuthenticationFailure}_", "Неудачная попытка авторизации через Api" },
            { $"{UserActionType.SignOut}_", "Выход из системы" },
            //Документ
            { $"{UserActionType.AddDocument}_", "Создание документа {0} в папке {1}" },
            { $"{UserActionType.DeleteDocument}_", "Удаление документа {0} из папки {1}" },
            { $"{UserActionType.DeleteDocumentFromBasket}_", "Удаление документа {0} из корзины" },
            { $"{UserActionType.DeleteExternalDocument}_", "Удаление документа {0} из глобальной корзины" },
            //Календарь
            { $"{UserActionType.DeleteCalendar}_", "Удаление календаря {0}" },
            //Контакт
            { $"{UserActionType.AddFavoriteContact}_", "Добавление в изранное контакта {0}" },
            { $"{UserActionType.AddFavoriteDocument}_", "Добавление в изранное документа {0}" },
            //Ссылка
            { $"{UserActionType.AddLink}_", "Создание ссылки на {0} {1}" },
            { $"{UserActionType.AddExternalLink}_", "Создание внешней ссылки на {0} {1}" },
            //Документ
            { $"{UserActionType.DownloadFile}_", "Скачивание документа {0}" },
            { $"{UserActionType.UploadFile}_", "Загрузка документа {0} в папку {1}" },
            { $"{UserActionType.DownloadDocumentViaLink}_", "Скачивание документа {0} по ссылке" },
            { $"{UserActionType.DocumentOpenByInternalLink}_", "Открытие документа {0} по внутренней ссылке" },
            { $"{UserActionType.DocumentOpenByExtersallLink}_", "Открытие документа {0} по внешней ссылке" },
            { $"{UserActionType.DocumentEdit}_", "Редактирование документа {0}" },
            //Доступы
            { $"{UserActionType.ShareEvents}_", "Предоставлен доступа к событиям {0} для {1}" },
            { $"{UserActionType.ShareCalendars}_", "Предоставлен доступа к календарям {0} для {1}" },
            { $"{UserActionType.ShareProjects}_", "Предоставлен доступа к проектам {0} для {1}" },
            //Событие
            { $"{UserActionType.DeleteEvents}_", "Удаление события {0}" },

            { $"{UserActionType.GetDocuments}_", "Получение списка документов папки {0}" },
            { $"{UserActionType.RestoreDirectory}_", "Восстановление папки {0} в папку {1}" },
            { $"{UserActionType.MoveDocument}_", "Перемещение документа {0} из папки {1} в папку {2}" },
            //Папка
            { $"{UserActionType.DeleteDirectory}_", "Удаление папки {0}" },
        };

        /// <summary>
        /// Short action names, keyed by the enum cast to long so they can be returned from
        /// ListOfActions as plain numbers. This table is separate from _actionDescriptons, so
        /// adding an action type means adding an entry in each table where it should appear.
        /// </summary>
        private static Dictionary<long, string> _listOfActions = new Dictionary<long, string>
        {
            { (long)UserActionType.AuthenticationSuccess, "Успешная авторизация" },
            { (long)UserActionType.AuthenticationFailure, "Неудачная попытка " },

            { (long)UserActionType.SignOut, "Выход из системы" },
            { (long)UserActionType.AddDocument, "Создание документа" },
            { (long)UserActionType.DeleteDocument, "Удаление документа из папки" },
            { (long)UserActionType.DeleteDocumentFromBasket, "Удаление документа из корзины" },
            { (long)UserActionType.DeleteExternalDocument, "Удаление документа из глобальной корзины" },
            { (long)UserActionType.DeleteCalendar, "Удаление календаря" },
            { (long)UserActionType.AddFavoriteContact, "Добавление в избранное контакта" },
            { (long)UserActionType.AddFavoriteDocument, "Добавление в избранное документа" },
            { (long)UserActionType.AddLink, "Создание ссылки" },
            { (long)UserActionType.AddExternalLink, "Создание внешней ссылки" },
            { (long)UserActionType.DownloadFile, "Скачивание документа" },
            { (long)UserActionType.UploadFile, "Загрузка документа" },
            { (long)UserActionType.DownloadDocumentViaLink, "Скачивание документа по ссылке" },
            { (long)UserActionType.DocumentOpenByInternalLink, "Открытие документа" },
            { (long)UserActionType.DocumentOpenByExtersallLink, "Открытие документа по внешней ссылке" },
            { (long)UserActionType.DocumentEdit, "Редактирование документа" },
            { (long)UserActionType.ShareEvents, "Предоставление доступа к событию" },
            { (long)UserActionType.ShareCalendars, "Предоставление доступа к календарю" },
            { (long)UserActionType.ShareProjects, "Предоставление доступа к проекту" },
            { (long)UserActionType.DeleteDirectory, "Удаление папки" },
            { (long)UserActionType.DeleteEvents, "Удаление события" },

            { (long)UserActionType.GetDocuments, "Получение списка документов" },
            { (long)UserActionType.RestoreDirectory, "Восстановление папки" },
            { (long)UserActionType.MoveDocument, "Перемещение документа" },
        };

    }
}
