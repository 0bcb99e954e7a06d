/*
 * Turns loosely typed JSON bodies for pages, covers and page settings into request models. Page,
 * Cover and Settings each treat a null body as empty. Scalar fields go through ReadString and
 * nested objects through Object, and both throw BadRequestException on a value of the wrong shape,
 * so one malformed field fails the whole request before any model is built. The *Present flags
 * come from ContainsKey, because both readers return null for a missing key and for an explicit
 * JSON null alike.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Pages.Models;

namespace TORTELIO.Pages.Api.Host.Controllers
{
    /// <summary>
    /// Разбор тел запросов страниц с различением «поле не прислано» и «прислан null».
    /// </summary>
    internal static class PageRequestParser
    {
        /// <summary>
        /// Some fields are not validated but reduced: a favorite that is not an array becomes null,
        /// an order that is not a JSON integer becomes null, and an iscrypted that is not a JSON
        /// boolean becomes false. For example, {"order":"3"} gives Order null, and
        /// {"iscrypted":null} gives Iscrypted false with IscryptedPresent true.
        /// </summary>
        public static PageRequest Page (JObject body)
        {
            // A missing body is read as {}, so every field comes out absent instead of the
            // indexers failing on null.
            body ??= new JObject ();
            return new PageRequest
            {
                Title = ReadString (body["title"], "title"),
                Icon = ReadString (body["icon"], "icon"),
                IconPresent = body.ContainsKey ("icon"),
                CoverPicture = Object (body, "coverPicture")?.ToObject<PageCoverDto> (),
                Content = Object (body, "content"),
                Favorite = body["favorite"] is JArray favorite ? favorite.ToObject<List<string>> () : null,
                PageSettings = Object (body, "pageSettings")?.ToObject<PageSettingsDto> (),
                Path = ReadString (body["path"], "path"),
                WorkspaceId = ReadString (body["workspaceId"], "workspaceId"),
                Order = body["order"]?.Type == JTokenType.Integer ? body["order"].Value<int> () : null,
                ParentId = ReadString (body["parentId"], "parentId"),
                Iscrypted = body["iscrypted"]?.Type == JTokenType.Boolean && body["iscrypted"].Value<bool> (),
                IscryptedPresent = body.ContainsKey ("iscrypted"),
            };
        }

        /// <summary>
        /// VerticalPosition is passed on as the raw token, so any JSON type survives, and its flag
        /// tells an omitted key from an explicit null.
        /// </summary>
        public static PageCoverUpdate Cover (JObject body)
        {
            body ??= new JObject ();
            return new PageCoverUpdate
            {
                Url = ReadString (body["url"], "url"),
                UrlPresent = body.ContainsKey ("url"),
                VerticalPosition = body["verticalPosition"],
                VerticalPositionPresent = body.ContainsKey ("verticalPosition"),
            };
        }

        /// <summary>
        /// A null body gives Settings null and SettingsPresent false; a pageSettings that is
        /// neither an object nor null throws through Object.
        /// </summary>
        public static PageSettingsUpdate Settings (JObject body) => new PageSettingsUpdate
        {
            Settings = body == null ? null : Object (body, "pageSettings"),
            SettingsPresent = body?.ContainsKey ("pageSettings") == true,
        };

        /// <summary>
        /// Missing and null give null; strings come back unquoted, other scalars as compact JSON;
        /// objects and arrays are a bad request.
        /// </summary>
        public static string ReadString (JToken token, string name)
        {
            // token?.Type is null only when the key is absent, so an absent key and a JSON null
            // both fall into the first case.
            switch (token?.Type)
            {
                case null:
                case JTokenType.Null:
                    return null;
                case JTokenType.Object:
                case JTokenType.Array:
                    throw new BadRequestException ("Invalid value for " + name);
                case JTokenType.String:
                    return token.Value<string> ();
                default:
                    // Numbers and booleans come back as their compact JSON text, for example 1.5
                    // gives "1.5" and true gives "true".
                    return token.ToString (Formatting.None);
            }
        }

        /// <summary>
        /// Absent or JSON null gives null, an object is returned as is, and any other token, such
        /// as a string or an array, throws BadRequestException naming the field.
        /// </summary>
        static JObject Object (JObject body, string name) => body[name] switch
        {
            null or { Type: JTokenType.Null } => null,
            JObject value => value,
            _ => throw new BadRequestException ("Invalid value for " + name),
        };
    }
}
