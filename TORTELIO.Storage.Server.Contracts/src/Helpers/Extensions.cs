/*
 * Mixed extension helpers for chat and contacts: display names built from contact name parts, Unix
 * seconds, entity hash keys, chat room post-processing, app-type name mapping and null-tolerant
 * list checks. The FastAny overloads underpin the name builders and FileRoom, returning false for
 * null instead of throwing, and IndexOf feeds Remove. GetAppType reads back the three labels that
 * GetAppTypeName writes.
 */
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Chat;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.V2;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TORTELIO.Storage.Server.Contracts.Helpers
{
    public static class Extensions
    {
        private static readonly DateTime UnixStartTime = new DateTime(1970, 1, 1);

        /// <summary>
        /// Hashes the text "{id}_{enum name}_{key}"; for id 42 and key "k" the input is
        /// "42_&lt;enum name&gt;_k", so renaming an enum member changes every hash built with it.
        /// </summary>
        public static string GetEntityHash(this long entityId, EntityTypes entityTypes, string key)
        {
            return TORTELIO.Storage.Server.Common.StringHelper.GetMd5($"{entityId}_{entityTypes}_{key}");
        }

        /// <summary>
        /// Joins the non-empty surname, first and middle name with single spaces, falling back to
        /// Login when all are empty. Example: "Smith", "Anna", null gives "Smith Anna".
        /// </summary>
        public static string GetFullName(this Contact item)
        {
            var nameItems = new List<string>();

            if (!string.IsNullOrEmpty(item.Surname))
            {
                nameItems.Add(item.Surname);
            }

            if (!string.IsNullOrEmpty(item.FirstName))
            {
                nameItems.Add(item.FirstName);
            }

            if (!string.IsNullOrEmpty(item.MiddleName))
            {
                nameItems.Add(item.MiddleName);
            }

            return nameItems.FastAny() ? string.Join(" ", nameItems) : item.Login;
        }

        /// <summary>
        /// Like GetFullName but without the middle name.
        /// </summary>
        public static string GetName(this Contact item)
        {
            var nameItems = new List<string>();

            if (!string.IsNullOrEmpty(item.Surname))
            {
                nameItems.Add(item.Surname);
            }

            if (!string.IsNullOrEmpty(item.FirstName))
            {
                nameItems.Add(item.FirstName);
            }

            return nameItems.FastAny() ? string.Join(" ", nameItems) : item.Login;
        }

        /// <summary>
        /// Unlike the Contact overload, falls back to an empty string rather than a login.
        /// </summary>
        public static string GetFullName(this ContactDetails item)
        {
            var nameItems = new List<string>();

            if (!string.IsNullOrEmpty(item.Surname))
            {
                nameItems.Add(item.Surname);
            }

            if (!string.IsNullOrEmpty(item.FirstName))
            {
                nameItems.Add(item.FirstName);
            }

            if (!string.IsNullOrEmpty(item.MiddleName))
            {
                nameItems.Add(item.MiddleName);
            }

            return nameItems.FastAny() ? string.Join(" ", nameItems) : string.Empty;
        }

        /// <summary>
        /// Surname plus initials. Example: "Smith", "Anna", "Maria" gives "Smith A. M."; with no
        /// name parts, Login.
        /// </summary>
        public static string GetShortName(this Contact item)
        {
            var nameItems = new List<string>();

            if (!string.IsNullOrEmpty(item.Surname))
            {
                nameItems.Add(item.Surname);
            }

            if (!string.IsNullOrEmpty(item.FirstName))
            {
                nameItems.Add($"{item.FirstName[0]}.");
            }

            if (!string.IsNullOrEmpty(item.MiddleName))
            {
                nameItems.Add($"{item.MiddleName[0]}.");
            }

            return nameItems.FastAny() ? string.Join(" ", nameItems) : item.Login;
        }

        /// <summary>
        /// Same initials rule, falling back to Email.
        /// </summary>
        public static string GetShortName(this ContactDetails item)
        {
            var nameItems = new List<string>();

            if (!string.IsNullOrEmpty(item.Surname))
            {
                nameItems.Add(item.Surname);
            }

            if (!string.IsNullOrEmpty(item.FirstName))
            {
                nameItems.Add($"{item.FirstName[0]}.");
            }

            if (!string.IsNullOrEmpty(item.MiddleName))
            {
                nameItems.Add($"{item.MiddleName[0]}.");
            }

            return nameItems.FastAny() ? string.Join(" ", nameItems) : item.Email;
        }

        /// <summary>
        /// Whole seconds since 1970-01-01, cut toward zero by the int cast. Example: 1970-01-02
        /// 00:00:30 gives 86430.
        /// </summary>
        public static int ToUnixTimestamp(this DateTime dt)
        {
            return (int) dt.Subtract(UnixStartTime).TotalSeconds;
        }

        /// <summary>
        /// Fills derived room fields for one viewer: hides the invite link when the EnableLink flag
        /// is off, mirrors that flag into IsEnableLink, and titles an untitled room from member
        /// names. IsCanInvite is true if the flag letting all members invite is set, else if userId
        /// owns the room, else if Members holds an admin entry for userId. A null Members counts as
        /// empty.
        /// </summary>
        public static void FileRoom(this ChatRoomInfo room, long userId)
        {
            if (!room.ChatSetting.HasFlag(ChatSettings.EnableLink))
            {
                room.InviteLink = null;
            }

            room.IsEnableLink = room.ChatSetting.HasFlag(ChatSettings.EnableLink);
            // Either my chat OR I am admin
            room.IsCanInvite = room.ChatSetting.HasFlag(ChatSettings.AllowInviteAllMembers) ? true : 
                               room.OwnerId.Equals(userId) ? true: 
                                                             room.Members.FastAny(x => x.IsAdmin && x.UserId.Equals(userId));

            if (string.IsNullOrEmpty(room.Title) && room.Members.FastAny())
            {
                // Example: seven members and no title give "A, B, C, D, E" from the first five
                // names in list order.
                var names = room.Members.Take(5).Select(x => x.Name);
                room.Title = string.Join(", ", names);
            }
        }

        /// <summary>
        /// Widens to long so both overloads share one mapping.
        /// </summary>
        public static string GetAppTypeName(this int application) => GetAppTypeName((long) application);

        /// <summary>
        /// Any value other than the three mobile device types, including undefined numbers, maps to
        /// "Web".
        /// </summary>
        public static string GetAppTypeName(this long application)
        {
            string name = null;

            switch ((DeviceType) application)
            {
                case DeviceType.IPhone:
                    name = $"PSMMChat iPhone";
                    break;
                case DeviceType.IPad:
                    name = $"PSMMChat iPad";
                    break;
                case DeviceType.Android:
                    name = $"PSMMChat Android";
                    break;
                default:
                    name = $"Web";
                    break;
            }

            return name;
        }

        /// <summary>
        /// Lower-cases before matching, so "Android" and "PSMMChat Android" both give Android;
        /// null, empty and unknown names give Web. Each label from GetAppTypeName maps back to its
        /// own type.
        /// </summary>
        public static DeviceType GetAppType(this string application)
        {
            DeviceType res = DeviceType.Web;

            switch ((application?.ToLower() ?? string.Empty))
            {
                case "android":
                case "psmmchat android":
                    res = DeviceType.Android;
                    break;
                case "ios":
                case "psmmchat iphone":
                    res = DeviceType.IPhone;
                    break;
                case "psmmchat ipad":
                    res = DeviceType.IPad;
                    break;
            }

            return res;
        }

        public static bool FastAny(this IList items)
        {
            if (items == null)
            {
                return false;
            }

            return items.Count > 0;
        }

        /// <summary>
        /// First index whose element satisfies predicate; -1 when nothing matches or either
        /// argument is null.
        /// </summary>
        public static int IndexOf<T>(this List<T> source, Func<T, bool> predicate)
        {
            if (source == null || predicate == null)
            {
                return -1;
            }

            int length = source.Count;

            for (var i = 0; i < length; i++)
            {
                if (predicate.Invoke(source[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Removes only the first match; a null source gives false through IndexOf.
        /// </summary>
        public static bool Remove<T>(this List<T> source, Func<T, bool> predicate)
        {
            var index = source.IndexOf(predicate);

            if (index > -1)
            {
                source.RemoveAt(index);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Null or empty source gives false for any predicate; with no predicate any non-empty
        /// source gives true.
        /// </summary>
        public static bool FastAny<TSource>(this IEnumerable<TSource> source, Func<TSource, bool> predicate = null)
        {
            if (source != null && source.Count() > 0)
            {
                if (predicate == null)
                {
                    return true;
                }

                foreach (var item in source)
                {
                    if (predicate(item))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static bool FastAny(this ICollection items)
        {
            if (items == null)
            {
                return false;
            }

            return items.Count > 0;
        }
    }
}
