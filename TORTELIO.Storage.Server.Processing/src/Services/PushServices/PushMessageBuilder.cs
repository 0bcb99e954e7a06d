/*
 * Produces the Russian text for storage push notifications. The static Build picks a message from
 * the entity type and the action. It returns an empty string for any pair it does not cover, so a
 * caller can read empty as nothing to send. GetReceptionMessage covers only calls, visits and
 * birthdays, puts a contact name into the text, and throws for every other type. Neither method
 * reads instance state.
 */
using System;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Helpers;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.CommonServices;
using TORTELIO.Storage.Server.Contracts.Entities;

namespace TORTELIO.Storage.Server.Processing.Services.PushServices
{
    public class PushMessageBuilder
    {
        const long SuperUserId = 1;

        public PushMessageBuilder(ILocalLogger logger)
        { }

        /// <summary>
        /// Uses a two-level switch: the outer case picks the entity type and the inner one the
        /// action. A break at either level falls through to the empty-string return. Example: a
        /// Directory named Reports with ActionType.Create gives "Создана папка Reports". The same
        /// directory with any other action gives "". entity must be non-null.
        /// </summary>
        public static string Build(IBaseEntity entity, ActionType actionType)
        {
            switch (entity.EntityType)
            {
                case EntityTypes.Directory:
                    switch (actionType)
                    {
                        case ActionType.Create:
                            return $"Создана папка {entity.Name}";
                        case ActionType.Update:
                            return $"Изменена папка '{entity.Name}'";
                        case ActionType.Delete:
                            return $"Удалена папка '{entity.Name}'";
                        default:
                            break;
                    }
                    break;
                // Only files pass their name through TrimFileExtension; every other type uses
                // entity.Name as it stands.
                case EntityTypes.File:
                    var fileName = entity.Name.TrimFileExtension();
                    switch (actionType)
                    {
                        // A created file yields just the trimmed name with no action words, unlike
                        // the Update and Delete texts below.
                        case ActionType.Create:
                            return $"{fileName}";
                        case ActionType.Update:
                            return $"Изменен документ '{fileName}'";
                        case ActionType.Delete:
                            return $"Удален документ '{fileName}'";
                        default:
                            break;
                    }
                    break;
                case EntityTypes.Event:
                    switch (actionType)
                    {
                        case ActionType.Create:
                            return $"Добавлено событие '{entity.Name}'";
                        case ActionType.Update:
                            return $"Изменено событие '{entity.Name}'";
                        case ActionType.Delete:
                            return $"Удалено событие '{entity.Name}'";
                        default:
                            break;
                    }
                    break;
                case EntityTypes.Call:
                    switch (actionType)
                    {
                        case ActionType.Create:
                            return $"Добавлен звонок '{entity.Name}'";
                        case ActionType.Update:
                            return $"Изменен звонок '{entity.Name}'";
                        case ActionType.Delete:
                            return $"Удален звонок '{entity.Name}'";
                        default:
                            break;
                    }
                    break;
                case EntityTypes.Visit:
                    switch (actionType)
                    {
                        case ActionType.Create:
                            return $"Добавлен посетитель '{entity.Name}'";
                        case ActionType.Update:
                            return $"Изменен посетитель '{entity.Name}'";
                        case ActionType.Delete:
                            return $"Удален посетитель '{entity.Name}'";
                        default:
                            break;
                    }
                    break;
                case EntityTypes.Birthday:
                    switch (actionType)
                    {
                        case ActionType.Create:
                            return $"Добавлен день рождения '{entity.Name}'";
                        case ActionType.Update:
                            return $"Изменен день рождения '{entity.Name}'";
                        case ActionType.Delete:
                            return $"Удален день рождения '{entity.Name}'";
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }
            // Reached for any of the six handled types when the action is not Create, Update or
            // Delete, and for any other entity type.
            return string.Empty;
        }

        /// <summary>
        /// contactName goes before the quoted entity name. For example, a Call named Office with
        /// contactName Sales gives "Звонок Sales 'Office'".
        /// </summary>
        public string GetReceptionMessage(IBaseEntity entity, string contactName)
        {
            switch (entity.EntityType)
            {
                case EntityTypes.Call:
                    return $"Звонок {contactName} '{entity.Name}'";
                case EntityTypes.Visit:
                    return $"Посетитель {contactName} '{entity.Name}'";
                case EntityTypes.Birthday:
                    return $"День рождения {contactName} '{entity.Name}'";
                // Directory, File, Event and any other type end here with an ApplicationException,
                // so callers must pass only call, visit or birthday entities.
                default:
                    throw new ApplicationException($"Unknown entity type {entity.EntityType}");
            }
        }
    }
}
