/*
 * Builds and checks HMAC-SHA256 JSON Web Tokens and the nested configuration payloads handed to a
 * document editor. The constructor reads the shared secret and base URLs from message settings
 * once, and Enabled is true only when a secret is set. Both GetPayload overloads work out a file
 * type, editor mode, permission map and user name. They assemble nested dictionaries that point
 * the editor at download, callback and return URLs, then sign them through Encode. The
 * request-based overload also stores the token and payload on the caller's data model, while
 * GetDocumentType and the three extension lists are static helpers shared by both builders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JWT;
using JWT.Algorithms;
using JWT.Serializers;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Server.Services.Documents
{
    public sealed class JwtDocumentServerManager: IJwtManager
    {
        private readonly IMessageSettingsService _messageSettingsService;

        /// <summary>
        /// Decode returns an empty string while this is false, which happens when the secret
        /// setting is empty.
        /// </summary>
        public bool Enabled { get; }
        /// <summary>
        /// Base of the save callback URL given to the editor. It equals _siteUrl when the internal
        /// API URL setting is blank or whitespace.
        /// </summary>
        private readonly string _serverApi;
        /// <summary>
        /// Public base used for the return, share, download and avatar URLs.
        /// </summary>
        private readonly string _siteUrl;
        /// <summary>
        /// Key used both to sign tokens in Encode and to verify them in Decode.
        /// </summary>
        private readonly string _secret;

        /// <summary>
        /// Every setting is read once into readonly fields, so a changed setting only takes effect
        /// in a new instance. _siteUrl is read before the fallback check, so a blank internal API
        /// URL can be replaced by it.
        /// </summary>
        public JwtDocumentServerManager (IMessageSettingsService messageSettingsService)
        {
            _messageSettingsService = messageSettingsService;
            _secret = messageSettingsService.GetDefault ("files.docservice.secret", string.Empty);
            Enabled = !string.IsNullOrEmpty (_secret);
            _serverApi = _messageSettingsService.GetDefault (MessageKeys.ApiUrlInternal, string.Empty);
            _siteUrl = _messageSettingsService.GetDefault (MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
            if (string.IsNullOrWhiteSpace (_serverApi)) {
                _serverApi = _siteUrl;
            }
        }

        /// <summary>
        /// Serialises the payload with Json.NET, base64url-encodes it and signs it with HMAC-SHA256
        /// under the stored secret, giving a header.payload.signature string. A fresh encoder is
        /// built on each call.
        /// </summary>
        public string Encode (IDictionary<string, object> payload) => 
            new JwtEncoder (new HMACSHA256Algorithm (), new JsonNetSerializer (), new JwtBase64UrlEncoder ())
           .Encode(payload, _secret);

        /// <summary>
        /// Returns the token's payload as a JSON string once its HMAC-SHA256 signature has been
        /// checked against the stored secret. It returns an empty string when no secret is
        /// configured or the token is null or empty. A token whose signature does not verify makes
        /// the builder throw instead of returning.
        /// </summary>
        public string Decode(string token)
        {
            if (!Enabled || string.IsNullOrEmpty(token))
            {
                return "";
            }

            var json = JWT.Builder.JwtBuilder.Create()
                .WithAlgorithm(new HMACSHA256Algorithm())
                .WithSecret(_secret)
                .MustVerifySignature()
                .Decode(token);

            return json;
        }

        public static string GetDocumentType (string fileName, string mimeType)
        {
            // The extension is checked first, lower-cased, so "Report.XLSX" gives "cell" whatever
            // the MIME type says. A null file name makes Path.GetExtension return null, and
            // ToLower then throws.
            switch (Path.GetExtension (fileName).ToLower ())
			{
                case ".docx":
                case ".pdf":
                case ".doc":
                case ".rtf":
                case ".odt":
                    return "word";
                case ".csv":
                case ".xlsx":
                case ".xls":
                case ".ods":
                    return "cell";
                case ".pptx":
				case ".ppt":		
				case ".odp":		
					return "slide";
				case ".txt":
					return "text";
                default:
                    break;
            }

            // This is reached only when the extension is missing or unlisted, so "notes" with
            // "text/plain" gives "text". Any MIME type not listed here gives "word".
            switch (mimeType)
			{
				case "application/vnd.openxmlformats-officedocument.wordprocessingml.document":
				case "application/pdf":
				case "application/msword":
				case "application/rtf":
				case "application/vnd.oasis.opendocument.text":
					return "word";
				case "text/csv":
				case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
				case "application/vnd.ms-excel":
				case "application/oleobject":
					return "cell";
				case "application/vnd.openxmlformats-officedocument.presentationml.presentation":
				case "application/vnd.ms-powerpoint":
				case "application/vnd.oasis.opendocument.presentation":
					return "slide";
				case "text/plain":
					return "text";
				default:
					return "word";
			}
        }

        /// <summary>
        /// Builds the full editor configuration for a stored document, signs it, and writes the
        /// token and payload onto request.DataModel before returning both as a pair. Document, Link
        /// and DataModel are used without null checks. Directory, Owner and User are null-checked.
        /// </summary>
        public Tuple<string, object> GetPayload (GetPayloadRequest request)
        {
            var document = request.Document;
            var user = request.User;
            var link = request.Link;
            var dataModel = request.DataModel;

            // The return, share and download links use the public site URL. The save callback uses
            // _serverApi, which is the internal API address when one is configured.
            var returnUrl = _siteUrl + string.Format("/docs/{0}", document.DirectoryId);
            string directory = request.Directory?.Name ?? string.Empty;
            // The owner name falls back to "Me" when no owner or owner contact is present.
            string owner = request.Owner?.Contact?.GetFullName () ?? "Me";
            var uploadUrl = _serverApi + "/api/v1/Documents/UploadCallback";
            string shareUrl = _siteUrl + $"/doc.html?id={document.Id}";
            var downloadUrl = _siteUrl + $"/api/v1/Documents/Download?id={document.Id}";

            var filename = document.Name;
            // The editor key is the link's version id, not the document id.
            var key = link.VersionUid;

            // The file type comes from the MIME type when it maps to an extension. Otherwise it
            // comes from the file name, lower-cased, so a MIME-less "Plan.DOCX" gives ".docx".
            string fileExt = string.Empty;
            if (!string.IsNullOrWhiteSpace(document.MimeType)) {
                fileExt = FileMimeType.GetExtensionSafe(document.MimeType);
            }

            if (string.IsNullOrWhiteSpace (fileExt)) {
                fileExt = Path.GetExtension(filename).ToLower();
            }

            // Reviewer, Comment, Editor, Owner and Copy open in edit mode. Every other access
            // value, Reader included, opens in view mode.
            var mode = "view";
            switch (link.AccessType)
            {
                case AccessType.Reviewer:
                case AccessType.Comment:
                    mode = "edit";
                    break;
                case AccessType.Editor:
                case AccessType.Owner:
                case AccessType.Copy:
                    mode = "edit";
                    break;
                default:
                    mode = "view";
                    break;
            }

            var type = "edit";
            var edited = EditedExts.Contains(fileExt);
            // The enum name is lower-cased into the top-level type, so EditorType.Embedded is sent
            // as "embedded".
            var editorType = request.EditorType.ToString().ToLowerInvariant();
            if ((!edited && type.Equals("edit")) || type.Equals("fillForms"))
            {
                if (FillFormsExts.Contains(fileExt))
                {
                    type = "fillForms";
                }
            }

            // Uses both the file name and the MIME type, so the extension wins when it is listed.
            var documentType = GetDocumentType(document.Name, document.MimeType);

            // The document counts as a favourite whenever a Favorite record is attached.
            var isFavorite = document.Favorite != null;

            // Each access value gets its own map of editor rights. Comment and FormFillingOnly
            // carry no review key, and Copy turns every listed right off. A value that matches no
            // case leaves the map empty.
            var permissionAccess = new Dictionary<string, object>();
            switch (link.AccessType)
            {
                case AccessType.Reader:
                case AccessType.None:
                    permissionAccess = new Dictionary<string, object>
                    {
                        {"chat", true},
                        {"comment", false},
                        {"edit", false},
                        {"review", false},
                    };
                    break;
                case AccessType.Comment:
                    permissionAccess = new Dictionary<string, object>
                    {
                        {"chat", true},
                        {"comment", true},
                        {"edit", false},
                    };
                    break;
                case AccessType.Owner:
                case AccessType.Editor:
                    permissionAccess = new Dictionary<string, object>
                    {
                        {"chat", true},
                        {"comment", true},
                        {"edit", true},
                        {"review", true},
                    };
                    break;
                case AccessType.Reviewer:
                    permissionAccess = new Dictionary<string, object>
                    {
                        {"chat", true},
                        {"comment", true},
                        {"edit", false},
                        {"review", true},
                    };
                    break;
                case AccessType.FormFillingOnly:
                    permissionAccess = new Dictionary<string, object>
                    {
                        {"chat", true},
                        {"comment", false},
                        {"edit", false},
                    };
                    break;
                case AccessType.Copy:
                    permissionAccess = new Dictionary<string, object>
                    {
                        {"chat", false},
                        {"comment", false},
                        {"edit", false},
                        {"review", false},
                        {"fillForms", false},
                        {"print", false},
                        {"download", false},
                        {"rename", false},
                        {"copy", false},
                    };
                    break;
            }

            // These checks run after the role switch and only turn rights off. The indexer adds
            // the key when the map lacks it or overwrites it when present, so a set flag always
            // ends with that right false.
            if (link.AccessType.HasFlag(AccessType.NoCopy))
                permissionAccess["copy"] = false;

            if (link.AccessType.HasFlag(AccessType.NotPrintable))
                permissionAccess["print"] = false;

            // When a contact is present, the display name is the contact's first name and surname
            // joined by a space. Otherwise it is the fixed placeholder assigned here.
            var userId = "Аноним";
            if (string.IsNullOrEmpty(userId)) userId = user?.Login;
            if (user?.Contact != null) userId = user?.Contact?.FirstName + " " + user?.Contact?.Surname;


            // An avatar link is added only when the user has a photo, and it is keyed by user id,
            // so user 42 gets ".../getAvatar?id=42".
            var avatarUrl = string.Empty;
            if (user != null && user.PhotoId != null)
            {
                avatarUrl = _siteUrl + string.Format("/api/v2/profile/getAvatar?id={0}", user.Id);
            }

            // The top level carries the editor type, a fixed Russian locale and the document type.
            // "document" holds the title, source URL, file type without its dot (".docx" becomes
            // "docx"), key, info block and permissions. "editorConfig" holds the mode, callback
            // URL, user identity and UI settings.
            var payload = new Dictionary<string, object>
            {
                {"type", editorType},
                {"lang", "ru"},
                {"location", "ru"},
                {"region" , "ru-RU"},
                {"documentType", documentType},
                {
                    "document", new Dictionary<string, object>
                    {
                        {"title", filename},
                        {"url", dataModel.InternalUrl},
                        {"fileType", fileExt.Trim('.')},
                        {"key", key},
                        {
                            "info", new Dictionary<string, object>
                            {
                                {"folder", directory},
                                {"owner", owner},
                                {"uploaded", DateTime.Now.ToShortDateString()},
                                {"created", document.Date != null ? document.Date.Value.ToShortDateString() : DateTime.Now.ToShortDateString()},
                                {"favorite", isFavorite},
                            }
                        },
                        {"permissions", permissionAccess}
                    }
                },
                {
                    "editorConfig", new Dictionary<string, object>
                    {
                        {"mode", mode},
                        {"lang", "ru"},
                        {"callbackUrl", uploadUrl},
                        {
                            "user",
                            new Dictionary<string, object>
                            {
                                {"id", dataModel.UserId},
                                {"name", userId},
                                {"group", ""},
                                {"image", avatarUrl},
                            }
                        },
                        {
                            "embedded", new Dictionary<string, object>
                            {
                                {"saveUrl", downloadUrl},
                                {"shareUrl", shareUrl},
                                {"toolbarDocked", "top"}
                            }
                        },
                        {
                            "customization", new Dictionary<string, object>
                            {
                                {"macros", false},
                                {"forcesave", true},
                                {
                                    "goback", new Dictionary<string, object>
                                    {
                                        {"url", returnUrl},
                                        {"blank", true},
                                        {"requestClose", true},
                                    }
                                }
                            }
                        }
                    }
                },
            };

            // Only the embedded editor gets an events entry: JavaScript handler text held as a
            // plain string, with doubled braces escaping the interpolated literal. It also gets
            // full-size height and width. All three are signed with the rest.
            if (request.EditorType == EditorType.Embedded) {
                var events = $@"{{ onError: (err) => {{
                      console.log(err);
                    }},
                    onDocumentReady: (obj) => {{
                      //debugger;
                    }},
                    onRequestUsers: onRequestUsers
                }}";
                payload.Add ("events", events);
                payload.Add ("height", "100%");
                payload.Add ("width", "100%");
            }

            // Signing happens before the token key is added, so the token covers every entry
            // except itself.
            var token = Encode (payload);

            // This overload stores its results on the caller's data model as a side effect.
            dataModel.Jwt = token;

            payload["token"] = token;
            dataModel.Payload = payload;

            return Tuple.Create (token, (object)payload);
        }

        /// <summary>
        /// Lighter variant for a bare file name and MIME type. It always uses the desktop toolbar
        /// and a fixed permission map with editing and commenting off, and names the owner "Me". It
        /// only reads dataModel and adds no token key to the payload.
        /// </summary>
        public Tuple<string, object> GetPayload (string fileName, string mimeType, LinkItem link, User user, LinkDataModel dataModel)
        {
            var uploadUrl = _serverApi + "/api/v1/Documents/UploadCallback";

            var key = link.VersionUid;
            string fileExt = string.Empty;
            if (!string.IsNullOrWhiteSpace (mimeType)) {
                fileExt = FileMimeType.GetExtensionSafe (mimeType);
            }

            if (string.IsNullOrWhiteSpace (fileExt)) {
                fileExt = Path.GetExtension (fileName).ToLower ();
            }

            // Same mapping as the other overload, except that Copy is not listed here and so opens
            // in view mode.
            var mode = "view";
            switch (link.AccessType)
            {
                case AccessType.Reviewer:
                case AccessType.Comment:
                    mode = "edit";
                    break;
                case AccessType.Editor:
                case AccessType.Owner:
                    mode = "edit";
                    break;
                default:
                    mode = "view";
                    break;
            }

            var type = "edit";
            var edited = EditedExts.Contains(fileExt);

            // The toolbar value is fixed and is sent as the top-level type.
            var toolbar = "desktop";
            // Any extension in neither ConvertExts nor EditedExts becomes ".docx", e.g. ".xlsx"
            // keeps its own fileType.
            if (!ConvertExts.Contains (fileExt) && !EditedExts.Contains (fileExt)) {
                fileExt = ".docx";
            }

            // The document type comes from the file name with an empty MIME type, and not from the
            // rewritten fileExt. A MIME-less "data.xyz" is therefore sent with fileType "docx" and
            // documentType "word", while "sheet.ods" keeps "ods" and gets "cell".
            var documentType = GetDocumentType (fileName, string.Empty);
            if ((!edited && type.Equals ("edit")) || type.Equals ("fillForms"))
            {
                if (FillFormsExts.Contains (fileExt))
                {
                    type = "fillForms";
                }
            }

            // The permissions ignore link.AccessType entirely.
            var permissionAccess = new Dictionary<string, object>();

            permissionAccess = new Dictionary<string, object>
                {
                    {"chat", true},
                    {"comment", false},
                    {"edit", false},
                };

            // The name is the contact's full name if there is one, then the login, and "Anonymous"
            // when there is no user at all.
            var userId = user?.Contact?.GetFullName ();
            if (string.IsNullOrEmpty (userId)) userId = user?.Login;
            if (user == null) userId = "Anonymous";

            // Locale keys appear at the top level and again inside editorConfig. The info block
            // holds only the fixed owner and today's date.
            var payload = new Dictionary<string, object>
            {
                {"type", toolbar},
                {"documentType", documentType},
                {"lang", "ru"},
                {"location", "ru"},
                {"region", "ru-RU"},
                {
                    "document", new Dictionary<string, object>
                    {
                        {"title", fileName},
                        {"url", dataModel.InternalUrl},
                        {"fileType", fileExt.Trim('.')},
                        {"key", key},
                        {
                            "info", new Dictionary<string, object>
                            {
                                {"owner", "Me"},
                                {"uploaded", DateTime.Now.ToShortDateString()},
                            }
                        },
                        {"permissions", permissionAccess}
                    }
                },
                {
                    "editorConfig", new Dictionary<string, object>
                    {
                        {"mode", mode},
                        {"lang", "ru"},
                        {"location", "ru"},
                        {"region", "ru-RU"},
                        {"callbackUrl", uploadUrl},
                        {
                            "user",
                            new Dictionary<string, object>
                            {
                                {"id", dataModel.UserId},
                                {"name", userId},
                                {"group", ""}
                            }
                        }
                    }
                },
            };

            // The token is returned together with the same payload it was signed from.
            var token = Encode (payload);

            return Tuple.Create (token, (object) payload);
        }

        /// <summary>
        /// Each get splits a literal on '|' or ',' into a new list, so changing a returned list
        /// does not affect later reads. The entries are lower-case with a leading dot, and
        /// List.Contains compares ordinally, so lookups only match in that exact form.
        /// </summary>
        public static List<string> FillFormsExts
        {
            get { return ".oform|.docx".Split ('|', ',').ToList (); }
        }

        /// <summary>
        /// The second GetPayload overload sends these extensions unchanged as the file type.
        /// </summary>
        public static List<string> EditedExts
        {
            get { return ".docx|.xlsx|.csv|.pptx|.txt|.docxf".Split ('|', ',').ToList (); }
        }

        /// <summary>
        /// Extensions that the second GetPayload overload also sends unchanged as the file type.
        /// </summary>
        public static List<string> ConvertExts
        {
            get { return ".pdf|.docm|.dotx|.dotm|.dot|.doc|.odt|.fodt|.ott|.xlsm|.xlsb|.xltx|.xltm|.xlt|.xls|.ods|.fods|.ots|.pptm|.ppt|.ppsx|.ppsm|.pps|.potx|.potm|.pot|.odp|.fodp|.otp|.rtf|.mht|.html|.htm|.xml|.epub|.fb2".Split ('|', ',').ToList (); }
        }
    }
}
